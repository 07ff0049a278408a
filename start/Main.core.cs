// The Main scene's core part: the shared camera, HUD canvas and PlayerInput, then the save, input,
// menus, sound, day and sleep, map and HUD-hub objects the scene held, with their references. Also
// the small UI makers the StartMenu, NewGameBeginning and LoadingScene builders use.
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using Unity.Cinemachine;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.Splines;
using UnityEngine.UI;
using UnityStandIn;

namespace GameStart
{
    public static partial class Scenes
    {
        /// <summary>
        /// Builds the Main scene's shared objects in dependency order: the camera, HUD canvas and
        /// PlayerInput come first because nearly every later block parents UI under HudCanvas or
        /// wires actions from input.actions. The last step subscribes CoreLinkLaterParts, so
        /// references into objects built by later parts are filled in only after the whole scene
        /// exists.
        /// </summary>
        static partial void BuildCore()
        {
            MainCamera = CoreCamera();
            // A CinemachineBrain on the tagged main camera lets the CinemachineCamera objects
            // created below, such as the camp, HQ and trolley cameras, drive it when they are
            // activated.
            MainCamera.gameObject.AddComponent<MainCameraOutputGuard>();
            MainCamera.gameObject.AddComponent<CinemachineBrain>();
            HudCanvas = CoreCanvas("HUD Canvas");
            var input = new GameObject("PlayerInput").AddComponent<PlayerInput>();
            // The action asset is parsed from the TextAsset named GameInputActions in Resources;
            // if that asset is absent, Resources.Load returns null and reading .text throws before
            // anything else is built.
            input.actions = InputActionAsset.FromJson(Resources.Load<TextAsset>("GameInputActions").text);
            PlayerInput = input;
            // The UI input module gets the same asset as PlayerInput, so menu navigation and
            // gameplay read one set of actions rather than the module's defaults.
            CoreEventSystem(input.actions);

            // Sound: the manager with its sources and mixer; cue groups hold blank clips.
            var sound = new GameObject("SoundManager").AddComponent<soundManager>();
            var mixer = new AudioMixer();
            // The SFX group is pointed back at this same mixer, and CoreAudioZone later routes
            // every zone's looping source into sound.sfxGroup.
            sound.audioMixer = mixer;
            sound.sfxGroup = new AudioMixerGroup();
            sound.sfxGroup.audioMixer = mixer;
            sound.musicSource = sound.gameObject.AddComponent<AudioSource>();
            sound.footstepsSource = sound.gameObject.AddComponent<AudioSource>();
            sound.sfxSource = sound.gameObject.AddComponent<AudioSource>();
            // GetComponents returns the three sources just added; turning off playOnAwake keeps
            // music, footsteps and SFX silent until the manager plays them.
            foreach (var source in sound.GetComponents<AudioSource>()) source.playOnAwake = false;
            // Each cue name becomes one Sound whose name and groupId are both that string, with an
            // empty clip carrying the same name, so a lookup by either field finds the same entry.
            foreach (var group in new[] { "MusicDay", "ClearNight", "Raining", "UISinglePop", "OpenCamera", "CloseCamera",
                "Coins", "CoinsLong", "CoinsFollowUp", "QuestStart", "QuestComplete", "AchievementComplete",
                "UIConfirm", "UICancel", "UISuccess", "UIDenied", "UIOpenDialog", "UIVolume", "UINavigateForward",
                "UINavigateBack", "UIOpenBook", "UICloseBook", "SFX001", "SFX044", "SFX074", "SFX076", "SFX091", "SFX095",
                "NearbyTreeWind", "BoatMotorHum", "FoodChomp", "AxeChopGroup", "TreeFall", "TreeSlam", "TreeHitLeafRustle",
                "HammerHitGroup", "ShovelDigGroup", "ShovelRootPull", "ShovelRemovalPoof", "ShovelCollect", "SeedPlant", "Harvest",
                "WateringPour", "RockHit-Group", "BushPickRustle", "FishCast", "FishReelFast", "CastingPowerWhistle",
                "FishStruggleSplash", "BobberSplash", "RodPieceLand", "RodBreakPoof", "NetSwingGroup", "BugCatch", "TakePhoto",
                "InventoryHand", "InteractConfirm", "ItemPopup", "SelectSFX", "CardMenuSpread", "Forward", "Backward",
                "UIPageTurn", "UIPhotoShake", "UIPhotoReveal", "DialogueVoice", "CardNavForward1", "CardNavForward2",
                "CardNavForward3", "CardNavForward4", "CardNavBack1", "CardNavBack2", "CardNavBack3", "CardNavBack4",
                "SFX002", "SFX003", "SFX004", "SFX005", "SFX008", "SFX009", "SFX010", "SFX014", "SFX015", "SFX019", "SFX021",
                "SFX029", "SFX030", "SFX033", "SFX035", "SFX037", "SFX038", "SFX039", "SFX040", "SFX045", "SFX046", "SFX048",
                "SFX049", "SFX050", "SFX064", "SFX065", "SFX071", "SFX073", "SFX097", "SFX100", "SFX101", "SFX102", "SFX103",
                "SFX104", "SFX105", "SFX106", "SFX107", "SFX108", "SFX109", "SFX110", "SFX111", "SFX112", "SFX113", "SFX114",
                "SFX115", "SFX116", "SFX117", "SFX118", "SFX119", "SFX120", "SFX121", "SFX122", "SFX123", "SFX124", "SFX125",
                "SFX126", "SFX127", "SFX128" })
                sound.sounds.Add(new Sound { name = group, groupId = group, clip = new AudioClip { name = group } });

            // The HUD hub: input ownership, the views hub, the default-map actions and the developer menu.
            var systems = new GameObject("SystemManager");
            var maps = systems.AddComponent<ActionMapManager>();
            maps.actionAsset = input.actions;
            // Set names the target member by a string, so renaming that member on ActionMapManager
            // is not caught by the compiler.
            Set(maps, "playerInput", input);
            var hub = systems.AddComponent<systemManager>();
            hub.ActionMapManagerScript = maps;
            // Every HUD object made with CoreUi under HudCanvas inherits the overlay canvas, so
            // these animators work on screen-space UI.
            hub.MapAnimator = CoreUi("Map", HudCanvas.transform).AddComponent<Animator>();
            hub.cameraHUDFrame = CoreUi("CameraHUDFrame", HudCanvas.transform);
            // The camera frame is hidden here after creation; its polaroid animators below sit on
            // it and under it, so they are hidden with it until it is shown again.
            hub.cameraHUDFrame.SetActive(false);
            hub.polaroidAnimator = hub.cameraHUDFrame.AddComponent<Animator>();
            hub.polaroidPrintAnimator = CoreUi("PolaroidPrint", hub.cameraHUDFrame.transform).AddComponent<Animator>();
            hub.heldCardMenu = CoreUi("HeldCardMenu", HudCanvas.transform).GetComponent<RectTransform>();
            // The tent spawn point is a bare object left at the world origin.
            hub.spawnPoint = new GameObject("TentSpawnPoint");
            var nav = systems.AddComponent<defaultMapNav>();
            nav.ActionMapManagerScript = maps;
            nav.systemManagerScript = hub;
            nav.HUDEyesAnim = CoreUi("HUDEyes", HudCanvas.transform).AddComponent<Animator>();
            nav.developerMenu = CoreUi("DeveloperMenu", HudCanvas.transform);
            nav.developerMenu.SetActive(false);
            nav.alertPopUpNoSleep = CoreUi("NoSleepAlert", HudCanvas.transform);
            nav.alertPopUpNoSleepText = CoreText("NoSleepText", nav.alertPopUpNoSleep.transform, "");
            // The popup is switched off only after its text child exists, so the label is created
            // under an active parent and the whole alert stays hidden until it is shown.
            nav.alertPopUpNoSleep.SetActive(false);
            var developer = systems.AddComponent<developerMenu>();
            var rows = new List<TextMeshProUGUI>();
            // Exactly ten empty rows are created under the developer menu object, in order
            // DeveloperRow0 to DeveloperRow9, and handed over as one array.
            for (int i = 0; i < 10; i++) rows.Add(CoreText("DeveloperRow" + i, nav.developerMenu.transform, ""));
            developer.menuTexts = rows.ToArray();
            InputDriver.Wire(input, "DefaultMap", nav);
            InputDriver.Wire(input, "DeveloperMap", developer);
            // The same handler is wired from both DefaultMap and UseToolMap, so the utility-hand
            // toggle answers whichever of those two maps is active.
            InputDriver.Wire(input, "DefaultMap/ToggleUtilityHandBtn", hub.OnToggle);
            InputDriver.Wire(input, "UseToolMap/ToggleUtilityHandBtn", hub.OnToggle);
            InputDriver.Wire(input, "CameraMap/QuitCameraInput", hub.OnQuitCameraInput);

            // Day and night, sleep and its receipt.
            var lighting = new GameObject("LightingManager").AddComponent<lightingManager>();
            lighting.soundManagerScript = sound;
            lighting.dayLight1 = CoreLight("Sun", lighting.transform);
            lighting.dayLight2 = CoreLight("Sky", lighting.transform);
            lighting.nightLight1 = CoreLight("Moon", lighting.transform);
            lighting.nightLight2 = CoreLight("Lamp", lighting.transform);
            // The sky rotation target is the ClockPointer's transform on the HUD, not a scene
            // object.
            lighting.skyRotationImage = CoreUi("ClockPointer", HudCanvas.transform).transform;
            var sleep = new GameObject("SleepManager").AddComponent<SleepManager>();
            sleep.sleepUIRoot = CoreUi("SleepUI", HudCanvas.transform);
            // Sleep reuses the animator and alert objects already given to defaultMapNav, so both
            // components drive one pair of HUD eyes and one no-sleep popup.
            sleep.HUDEyesAnim = nav.HUDEyesAnim;
            sleep.NoSleepHUD = nav.alertPopUpNoSleep;
            sleep.NoSleepText = nav.alertPopUpNoSleepText;
            var receipt = sleep.sleepUIRoot.AddComponent<sleepReceiptUI>();
            receipt.contentParent = CoreUi("ReceiptContent", sleep.sleepUIRoot.transform).transform;
            receipt.dayCountLbl = CoreText("DayCount", sleep.sleepUIRoot.transform, "");
            receipt.forecastImage = CoreUi("Forecast", sleep.sleepUIRoot.transform).AddComponent<Image>();
            // Host.Prefab receives a builder; each cell prefab here gets only a Label text child.
            receipt.achievementCellPrefab = Host.Prefab("AchievementCell", go => CoreText("Label", go.transform, ""));
            receipt.questCellPrefab = Host.Prefab("QuestCell", go => CoreText("Label", go.transform, ""));
            // The sleep UI is deactivated after its receipt parts are built; nav.SleepReceipt then
            // refers to this same hidden root.
            sleep.sleepUIRoot.SetActive(false);
            nav.SleepReceipt = sleep.sleepUIRoot;
            InputDriver.Wire(input, "SleepMap/Select", sleep.OnWakeUp);
            // The player's camp, where Cecil brings the player to rest on the first night.
            var camp = new GameObject("Camp");
            // Camp returns the tent object, but nothing here keeps that return value; only the
            // camp's tag, trigger and children matter to this scene.
            camp.transform.position = new Vector3(-32f, 0f, -8f);
            Camp(camp);

            // Map pins and help signs, achievements, notifications, hunger and coins.
            var map = new GameObject("MapManager").AddComponent<MapManager>();
            map.helpSignMenuButtons = new List<Button>();
            // These two help labels start under the HUD canvas; CoreLinkLaterParts moves them
            // under the dialogue HUD's location note when one is found.
            map.mainText = CoreText("HelpMain", HudCanvas.transform, "");
            map.NameText = CoreText("HelpName", HudCanvas.transform, "");
            InputDriver.Wire(input, "SignMap", map);
            // The categories array always has one element; if the Island asset is missing from
            // Resources, that element is null.
            new GameObject("AchievementManager").AddComponent<AchievementManager>().categories = new[] { Resources.Load<AchievementsCategory>("Achievements/Island") };
            var notes = HudCanvas.gameObject.AddComponent<NotificationManager>();
            notes.parentUIObject = CoreUi("ItemPopups", HudCanvas.transform).GetComponent<RectTransform>();
            // The item popup: background, bubble, icon (child 2) and label (child 3).
            notes.uiPrefab = Host.Prefab("ItemPopup", go =>
            {
                go.AddComponent<RectTransform>(); go.AddComponent<Image>();
                // Sibling order follows creation order, so adding or reordering a part before Icon
                // or Label shifts the child indices the popup depends on.
                foreach (var part in new[] { "Background", "Bubble", "Icon" }) CoreUi(part, go.transform).AddComponent<Image>();
                CoreText("Label", go.transform, "");
            });
            notes.questNotificationAnim = CoreUi("QuestNotification", HudCanvas.transform).AddComponent<Animator>();
            notes.TutorialNotificationAnim = CoreUi("TutorialNotification", HudCanvas.transform).AddComponent<Animator>();
            // Both tutorial fields refer to one animator, so opening the tutorial menu and showing
            // the tutorial notification play the same Show and Hide states.
            notes.tutorialMenuAnim = notes.TutorialNotificationAnim;
            // Gives the tutorial animator a two-state controller driven by a bool named Open: true
            // grows it to full scale, false shrinks it back.
            CoreShowHide(notes.TutorialNotificationAnim, "Open");
            // The notification panel is the quest notification's own RectTransform, and the quest
            // and tutorial labels below are children of their respective animators.
            Set(notes, "notificationPanel", notes.questNotificationAnim.GetComponent<RectTransform>());
            Set(notes, "questNotificationLabel", CoreText("QuestLabel", notes.questNotificationAnim.transform, ""));
            Set(notes, "questNotificationTitleLabel", CoreText("QuestTitle", notes.questNotificationAnim.transform, ""));
            Set(notes, "TutorialNotificationLabel", CoreText("TutorialLabel", notes.TutorialNotificationAnim.transform, ""));
            Set(notes, "TutorialNotificationTitleLabel", CoreText("TutorialTitle", notes.TutorialNotificationAnim.transform, ""));
            var hunger = new GameObject("HungerMeter").AddComponent<HungerMeter>();
            // A fresh hungerData instance holds only its type's default values, since nothing here
            // assigns any fields.
            hunger.hungerData = ScriptableObject.CreateInstance<hungerData>();
            var coins = CoreUi("Coins", HudCanvas.transform).AddComponent<coinFXScript>();
            // The coin counter label starts at 0 and is handed over by member name through Set.
            Set(coins, "counter", CoreText("CoinCount", coins.transform, "0"));

            // The pause menu: home page and settings page with the volume sliders.
            // Its own canvas: pausing fades and switches off the gameplay HUD's canvas.
            var pause = CoreUi("PauseMenu", CoreCanvas("Pause Canvas").transform);
            var menu = pause.AddComponent<CardenPauseMenu>();
            menu.menu = CoreUi("Menu", pause.transform);
            // The panel (its paper) holds the content that the pages move into.
            var content = CoreUi("Content", CoreUi("Panel", menu.menu.transform).transform);
            content.transform.parent.gameObject.AddComponent<Image>();
            menu.homePage = CoreUi("HomePage", content.transform);
            menu.settingsPage = CoreUi("SettingsPage", content.transform);
            menu.resumeButton = CoreButton("Resume", menu.homePage.transform, "Resume");
            menu.settingsButton = CoreButton("Settings", menu.homePage.transform, "Settings");
            menu.saveButton = CoreButton("Save", menu.homePage.transform, "Save");
            menu.quitButton = CoreButton("Quit", menu.homePage.transform, "Quit");
            menu.backButton = CoreButton("Back", menu.settingsPage.transform, "Back");
            // All three volume sliders share CoreSlider's range of 0 to 10 in whole steps.
            menu.masterSlider = CoreSlider("MasterVolume", menu.settingsPage.transform);
            menu.musicSlider = CoreSlider("MusicVolume", menu.settingsPage.transform);
            menu.sfxSlider = CoreSlider("SFXVolume", menu.settingsPage.transform);
            menu.presentation = pause.AddComponent<PauseSleepPresentation>();
            menu.presentation.menuContent = content.transform;
            // The CanvasGroup is added to the HUD canvas object itself, so fading it affects every
            // HUD element but not the pause canvas.
            menu.presentation.gameplayHUD = HudCanvas.gameObject.AddComponent<CanvasGroup>();

            // HUD prompts, a bug zone, ambience and the camera helpers.
            // The prompt row holds one pill (a backdrop and its label, "JUMP"): the tutorial HUD's
            // styling gives the label its live prompt, and the row clones the pill for each control.
            var prompts = CoreUi("AnimLayer", CoreUi("Tutorial-OnlyHUD", HudCanvas.transform).transform);
            prompts.AddComponent<LiveControlPromptRow>();
            var pill = CoreUi("Control Pill", prompts.transform);
            pill.AddComponent<Image>();
            // JUMP is only the pill's initial label text, since the prompt row supplies the live
            // prompt and clones this single pill per control.
            CoreText("Label", pill.transform, "JUMP");
            var zone = new GameObject("BugZone");
            zone.transform.position = new Vector3(-40f, 0f, 0f);
            zone.AddComponent<BoxCollider>().isTrigger = true;
            // The trigger box keeps its default centre at the object, so with size 30 by 4 by 30
            // at (-40, 0, 0) it spans x -55 to -25, y -2 to 2 and z -15 to 15.
            zone.GetComponent<BoxCollider>().size = new Vector3(30f, 4f, 30f);
            // The only ground spawn point is the zone's own transform, its centre.
            zone.AddComponent<ZoneTrigger>().groundSpawnPoints = new[] { zone.transform };
            var wind = new GameObject("WindAmbience", typeof(AudioSource)).AddComponent<CardenAmbientSfx>();
            // Both ambience objects are made with an AudioSource already present, and each is
            // flagged as weather-controlled.
            wind.cueId = 91; wind.weatherControlled = true;
            var rain = new GameObject("RainAmbience", typeof(AudioSource)).AddComponent<CardenAmbientSfx>();
            rain.cueId = 95; rain.weatherControlled = true;
            new GameObject("MushroomCaveReveal").AddComponent<MushroomCaveReveal>();
            new GameObject("FPSManager").AddComponent<FPSManager>();
            // The south shore's sea (world's "Sea" at z -60): its water volume (one box of tiles) and
            // the shore breaker at sea level, whose local +Z points north, up the beach.
            var sea = new GameObject("Sea Water Volume", typeof(MeshFilter), typeof(MeshRenderer));
            sea.transform.position = new Vector3(0f, -0.4f, -60f);
            var seaBox = new GameObject("Box").transform;
            // SetParent with worldPositionStays false keeps the box's local values, so its 40 by 1
            // by 30 scale is relative to the sea object at y -0.4.
            seaBox.SetParent(sea.transform, false);
            seaBox.localScale = new Vector3(40f, 1f, 30f);
            sea.AddComponent<Bradador.VFX.StylisedWater.WaterVolumeTransforms>();
            var shore = new GameObject("Shore Breaker", typeof(MeshFilter), typeof(MeshRenderer));
            // The breaker sits at z -45, 15 units north of the water volume's centre, half the Box
            // child's z scale of 30, and one unit above the water's height.
            shore.transform.position = new Vector3(0f, 0.6f, -45f);
            shore.AddComponent<ShoreBreakingWave>();
            // The player spawn point is created at the world origin.
            new GameObject("PlayerSpawnPoint").AddComponent<SurfaceLockedSpawnPoint>();
            // The sea's ambience: a sound zone over the water east of the island, heard from the beach.
            CoreAudioZone("Sea Ambience", null, new Vector3(95f, 0f, 0f), new Vector3(66f, 6f, 200f), 12f, sound);

            // The filming trolley (F8): a camera cart along a route, shown through its own camera.
            var trolley = new GameObject("FilmingTrolley").AddComponent<CardenFilmingTrolley>();
            trolley.route = trolley.gameObject.AddComponent<SplineContainer>();
            // The route is a straight spline with two knots, 40 units long, from z -20 to z 20 in
            // the trolley's local space.
            trolley.route.Spline.Add(new float3(0f, 0f, -20f));
            trolley.route.Spline.Add(new float3(0f, 0f, 20f));
            trolley.cart = new GameObject("Trolley Cart").AddComponent<CinemachineSplineCart>();
            trolley.cart.Spline = trolley.route;
            // The cart, the filming camera, the output camera and its listener all start disabled,
            // so the trolley changes nothing until it is switched on.
            trolley.cart.enabled = false;
            trolley.filmingCamera = new GameObject("Trolley Camera").AddComponent<CinemachineCamera>();
            trolley.filmingCamera.enabled = false;
            var output = new GameObject("Trolley Output Camera");
            trolley.outputCamera = output.AddComponent<Camera>();
            trolley.outputCamera.enabled = false;
            // The output camera's listener starts off, leaving the main camera's AudioListener as
            // the only enabled one built here.
            output.AddComponent<AudioListener>().enabled = false;
            // The output camera has its own CinemachineBrain, so the filming camera can drive it
            // separately from the main camera's brain.
            trolley.brain = output.AddComponent<CinemachineBrain>();
            SceneManager.sceneLoaded += CoreLinkLaterParts;
        }

        // Core's components also read objects that the parts built after it create. The scene file
        // held those references, so they are handed over once the whole scene is built, before
        // anything starts (a reference a later part already set is kept).
        static void CoreLinkLaterParts(Scene scene, LoadSceneMode mode)
        {
            // Unsubscribing first makes this run only for the first scene load after BuildCore,
            // not for scenes loaded later.
            SceneManager.sceneLoaded -= CoreLinkLaterParts;
            // The HUD hub always exists because BuildCore created it; the lookups below may return
            // null when no object of that type is present.
            var hub = CoreFind<systemManager>();
            // The ??= operator tests C# null, so any reference a later part already assigned, even
            // one whose object was destroyed, is left unchanged.
            hub.ToolSystemScript ??= CoreFind<ToolSystem>();
            hub.PlayerMovementScript ??= CoreFind<playerMovement>();
            hub.HUDLogicScript ??= CoreFind<HUDLogic>();
            hub.HelpOverLayLogicScript ??= CoreFind<HelpOverLayLogic>();
            hub.CardHandsLogicScript ??= CoreFind<CardHandsLogic>();
            hub.CardHandsAnimationLogicScript ??= CoreFind<CardHandsAnimationLogic>();
            hub.CardManagerScript ??= CoreFind<CardManager>();
            hub.FieldGuideNavScript ??= CoreFind<FieldGuideNav>();
            hub.PhotographyLogicScript ??= CoreFind<PhotographyLogic>();
            var nav = CoreFind<defaultMapNav>();
            // defaultMapNav reuses the hub's lookups instead of searching again, so both end up
            // with the same instances.
            nav.ToolSystemScript ??= hub.ToolSystemScript;
            nav.HUDLogicScript ??= hub.HUDLogicScript;
            nav.cardActionsLogicScript ??= CoreFind<cardActionsLogic>();
            nav.VelocityThrowCardLogicScript ??= CoreFind<VelocityThrowCardLogic>();
            nav.CardUpgradeLogicScript ??= CoreFind<CardUpgradeLogic>();
            nav.craftingTableScript ??= CoreFind<craftingTable>();
            nav.FishRevealSystemScript ??= CoreFind<FishRevealSystem>();
            // The hunger meter is always present from BuildCore; it only receives the player's
            // movement if the hub found one.
            CoreFind<HungerMeter>().PlayerMovementScript ??= hub.PlayerMovementScript;
            var map = CoreFind<MapManager>();
            // The map's player is set only when it is still empty and a player movement was found,
            // using that component's transform.
            if (map.player == null && hub.PlayerMovementScript != null) map.player = hub.PlayerMovementScript.transform;
            // A location sign's name and message show on the dialogue HUD's location note, which only a sign shows.
            var note = CoreFind<DialogueManager>()?.DialogSignMainContainer?.transform.Find("Location Note");
            if (note != null)
                foreach (var text in new[] { map.mainText, map.NameText }) text.transform.SetParent(note, false);
            // The lighting manager always exists from BuildCore; it receives WeatherLogic only if
            // one exists and none is set yet.
            CoreFind<lightingManager>().WeatherLogicScript ??= CoreFind<WeatherLogic>();
            // Sound and presentation the scene kept on other parts' objects: the nearby-tree wind
            // voice, the boat's motor hum, the swaying help sign and its fitted panel, and the
            // splashes of the rain.
            new GameObject("NearbyTreeAudio").AddComponent<CardenNearbyTreeAudio>().trees =
                Object.FindObjectsByType<AnchoredTreeWind>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            var boat = CoreFind<NPCBoatTest>();
            // The boat is optional: without an NPCBoatTest no motor audio is added, and otherwise
            // the AudioSource is added before the motor audio component.
            if (boat != null)
            {
                boat.gameObject.AddComponent<AudioSource>();
                boat.gameObject.AddComponent<CardenBoatMotorAudio>().boat = boat.transform;
            }
            var sign = CoreFind<HelpSign>();
            if (sign != null)
            {
                // The help sign is optional; its panel gets a fitting component only when
                // signPanel is set.
                sign.gameObject.AddComponent<AnchoredSignSway>();
                if (sign.signPanel != null) sign.signPanel.AddComponent<ResponsivePanelFit>();
            }
            // Each pond's ambience: a sound zone over its water, heard from its banks.
            foreach (var pond in Object.FindObjectsByType<FishingWaterZone>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (pond.TryGetComponent(out BoxCollider water))
                    CoreAudioZone("Pond Ambience", pond.transform, water.center, water.size, 8f, soundManager.Instance);
            var weather = CoreFind<WeatherLogic>();
            // Rain splashes are added only when weather logic and its rain object both exist, and
            // the splash prefab's builder adds nothing.
            if (weather != null && weather.rainWeather != null)
                weather.rainWeather.AddComponent<RainSplashSpawner>().splashPrefab = Host.Prefab("Rain Splash", go => { });
        }

        // A box-shaped sound zone whose looping source follows the player's nearest point inside it.
        static void CoreAudioZone(string name, Transform parent, Vector3 position, Vector3 size, float reach, soundManager sound)
        {
            // The zone's name gets the suffix Zone, while its child source keeps the plain name.
            var zone = new GameObject(name + " Zone").AddComponent<RenneLio.SoundShapes.AudioZone>();
            // A null parent, as the sea passes, leaves the zone at the scene root, so its local
            // position is a world position.
            zone.transform.SetParent(parent, false);
            zone.transform.localPosition = position;
            zone.boxSize = size;
            Set(zone, "triggerDistance", reach);
            zone.audioSource = new GameObject(name).AddComponent<AudioSource>();
            zone.audioSource.transform.SetParent(zone.transform, false);
            // Each zone gets its own empty clip named after it, set to loop but not to start on
            // awake.
            zone.audioSource.clip = new AudioClip { name = name };
            zone.audioSource.loop = true;
            zone.audioSource.playOnAwake = false;
            // Zone sources play through the SFX group, so the mixer's SFX settings apply to them
            // too.
            zone.audioSource.outputAudioMixerGroup = sound.sfxGroup;
        }

        /// <summary>
        /// Returns some active or inactive instance of T, or null when none exists; with several
        /// instances, which one is returned is not defined.
        /// </summary>
        static T CoreFind<T>() where T : Object => Object.FindAnyObjectByType<T>(FindObjectsInactive.Include);

        // ---- small makers for the scenes' objects (core, and the three non-Main scenes) ----
        /// A camp as the sleep code meets it: tagged Camp, its trigger (the player's SleepCampLogic
        /// shows child 0, the outline, and child 1, a look camera), the sleeping and receipt
        /// cameras, and the tent that the hand sleeps at, which is returned.
        static GameObject Camp(GameObject camp)
        {
            // Assigning the Camp tag, and SleepZone below, requires both tags to exist in the
            // project, or Unity throws.
            camp.tag = "Camp";
            var campArea = camp.AddComponent<BoxCollider>();
            // The 6 by 2 by 6 trigger is raised by its half height, so its bottom face lies at the
            // camp's origin.
            campArea.isTrigger = true; campArea.center = new Vector3(0f, 1f, 0f); campArea.size = new Vector3(6f, 2f, 6f);
            // Children are created in this order, so Outline is child 0 and CampCamera child 1, as
            // SleepCampLogic expects; every one starts inactive.
            foreach (var part in new[] { "Outline", "CampCamera", "InnerCam", "CameraComp" })
            {
                var child = new GameObject(part);
                child.transform.SetParent(camp.transform, false);
                // Every child except Outline gets a CinemachineCamera.
                if (part != "Outline") child.AddComponent<CinemachineCamera>();
                child.SetActive(false);
            }
            var tent = new GameObject("Tent") { tag = "SleepZone" }.AddComponent<BoxCollider>();
            tent.transform.SetParent(camp.transform, false);
            // The tent's 2 by 2 by 2 box also rests on the camp's origin and lies wholly inside
            // the camp trigger.
            tent.center = new Vector3(0f, 1f, 0f); tent.size = new Vector3(2f, 2f, 2f);
            return tent.gameObject;
        }

        static Camera CoreCamera()
        {
            // The MainCamera tag makes this camera the one Camera.main returns, and it also
            // carries the scene's listener.
            var go = new GameObject("Main Camera") { tag = "MainCamera" };
            go.AddComponent<AudioListener>();
            return go.AddComponent<Camera>();
        }

        static Canvas CoreCanvas(string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // An overlay canvas spans the screen.
            ((RectTransform)go.transform).sizeDelta = new Vector2(Screen.width, Screen.height);
            go.AddComponent<CanvasScaler>();
            // The GraphicRaycaster lets the EventSystem hit buttons and sliders on this canvas.
            go.AddComponent<GraphicRaycaster>();
            return canvas;
        }

        static void CoreEventSystem(InputActionAsset actions)
        {
            var go = new GameObject("EventSystem");
            go.AddComponent<EventSystem>();
            var module = go.AddComponent<InputSystemUIInputModule>();
            // When no asset is given, the module falls back to its own default UI actions.
            if (actions != null) module.actionsAsset = actions; else module.AssignDefaultActions();
        }

        /// A HUD panel's controller: its bool on plays Show (the panel grows to full size in a quarter
        /// second); off plays Hide, the first state (it shrinks to nothing).
        static void CoreShowHide(Animator animator, string parameter)
        {
            var controller = new RuntimeAnimatorController { name = animator.name };
            // Hide is added first, which makes it the controller's first state, so the panel
            // starts shrunk until the bool turns true.
            foreach (var (state, from, to, show) in new[] { ("Hide", 1f, 0f, false), ("Show", 0f, 1f, true) })
            {
                var clip = new AnimationClip { name = state, length = .25f };
                // Each clip drives localScale x, y and z with one ease-in-out curve over 0.25
                // seconds; for Show, scale goes from 0 at time 0 to 1 at 0.25.
                foreach (char axis in "xyz") clip.SetCurve("", typeof(Transform), "localScale." + axis, AnimationCurve.EaseInOut(0f, from, .25f, to));
                controller.states.Add(new RuntimeAnimatorController.State { name = state, clip = clip });
                // One transition per state: the bool equal to true leads to Show and false to
                // Hide.
                controller.transitions.Add(new RuntimeAnimatorController.Transition { to = state, parameter = parameter, value = show });
            }
            animator.runtimeAnimatorController = controller;
        }

        static GameObject CoreUi(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // The parent may be a canvas or any UI object; worldPositionStays false keeps the new
            // RectTransform's default local values.
            go.transform.SetParent(parent, false);
            return go;
        }

        static TextMeshProUGUI CoreText(string name, Transform parent, string text)
        {
            var label = CoreUi(name, parent).AddComponent<TextMeshProUGUI>();
            label.text = text;
            return label;
        }

        static Button CoreButton(string name, Transform parent, string label)
        {
            var go = CoreUi(name, parent);
            var button = go.AddComponent<Button>();
            // The button's own Image is its target graphic, so its state colour changes show on
            // the button background, with the label as a child.
            button.targetGraphic = go.AddComponent<Image>();
            CoreText("Label", go.transform, label);
            return button;
        }

        static Slider CoreSlider(string name, Transform parent)
        {
            var slider = CoreUi(name, parent).AddComponent<Slider>();
            // With whole numbers from 0 to 10 the slider has eleven possible values.
            slider.minValue = 0f; slider.maxValue = 10f; slider.wholeNumbers = true;
            return slider;
        }

        static Light CoreLight(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            // The light keeps Unity's default settings, with only its name and parent set.
            return go.AddComponent<Light>();
        }
    }
}
