// The Main scene's world part: the player on the island's terrain, the tool system with its tools,
// the HUD and help bar, the weather, the map, and a tree, a rock, bamboo and a garden plot to work on.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityStandIn;

namespace GameStart
{
    public static partial class Scenes
    {
        static partial void BuildWorld()
        {
            var actionMaps = Object.FindAnyObjectByType<ActionMapManager>(FindObjectsInactive.Include);
            var systems = Object.FindAnyObjectByType<systemManager>(FindObjectsInactive.Include);
            var notifications = Object.FindAnyObjectByType<NotificationManager>(FindObjectsInactive.Include);
            var lighting = Object.FindAnyObjectByType<lightingManager>(FindObjectsInactive.Include);
            Transform hudRoot = HudCanvas.transform;

            // The ground: a 160 by 200 m island with grass and the dirt layer that resource paint uses; its
            // east coast (x 60) gives onto the boat's sea route (x 62 and beyond).
            var terrainObject = new GameObject("Terrain");
            terrainObject.transform.position = new Vector3(-100f, 0f, -100f);
            var data = new TerrainData { size = new Vector3(160f, 20f, 200f), alphamapResolution = 257 };
            data.terrainLayers = new[] { new TerrainLayer { name = "Grass-Default" }, new TerrainLayer { name = "Dirt-Default" } };
            var terrain = terrainObject.AddComponent<Terrain>();
            terrain.terrainData = data;
            terrainObject.AddComponent<TerrainCollider>().terrainData = data;
            // Terrain faces too steep to walk are unclimbable (BorderWallRockSlide reads it).
            terrainObject.AddComponent<UnclimbableSurface>();
            // East of the coast the boat's sea, out to x 130, is swum as the south sea is: a flat surface
            // over a trigger volume, 0.4 below the shore so that the boat's deck and the causeway, level
            // with the shore, stay dry; its floor lies 2 m below the shore.
            const float seaEdge = 130f;
            var seaFloor = new GameObject("Sea Floor");
            seaFloor.transform.position = new Vector3((60f + seaEdge) / 2f, -2.5f, 0f);
            seaFloor.AddComponent<BoxCollider>().size = new Vector3(seaEdge - 60f, 1f, data.size.z);
            WorldSea("East Sea", new Vector3((60f + seaEdge) / 2f, -0.4f, 0f), new Vector2(seaEdge - 60f, data.size.z));
            // Border rocks line the south, north and west edges of the island and the sea, and the
            // sea's east edge but for the causeway to the grove (z 86 to 94); none of their faces can
            // be climbed.
            float midX = (-100f + seaEdge) / 2f, span = seaEdge + 100f;
            foreach (var (x, z, width, depth) in new[] { (midX, -100f, span, 1f), (midX, 100f, span, 1f), (-100f, 0f, 1f, 200f),
                (seaEdge, -7f, 1f, 186f), (seaEdge, 97f, 1f, 6f) })
                BorderRocks(new Vector3(x, 10f, z), new Vector3(width, 20f, depth));
            new GameObject("Foliage Wind").AddComponent<FoliageWindSettings>();

            // The player: controller, movement, loot magnet and swim wake; the first-person camera.
            // A new game begins aboard the boat (the boat's builder makes it the player's parent).
            Player = new GameObject("Player") { tag = "Player" };
            Player.transform.position = new Vector3(75f, 2f, 19f);
            Player.AddComponent<CharacterController>();
            var cameraRig = new GameObject("Player Camera");
            cameraRig.transform.SetParent(Player.transform, false);
            cameraRig.AddComponent<CinemachineCamera>();
            // Look pans and tilts the view: mouse deltas are per frame, so they cancel the frame's time.
            cameraRig.AddComponent<CinemachinePanTilt>();
            var look = InputActionReference.Create(PlayerInput.actions.FindAction("MoveMap/Look", true));
            cameraRig.AddComponent<CinemachineInputAxisController>().Controllers = new List<CinemachineInputAxisController.Controller>
            {
                new() { Name = "Look X (Pan)", Input = new() { InputAction = look, CancelDeltaTime = true } },
                new() { Name = "Look Y (Tilt)", Input = new() { InputAction = look, Gain = -1f, CancelDeltaTime = true } },
            };
            var holdPoint = new GameObject("Hold Point").transform;
            holdPoint.SetParent(cameraRig.transform, false);
            holdPoint.localPosition = new Vector3(0f, -0.3f, 1.2f);
            var movement = Player.AddComponent<playerMovement>();
            movement.Player = Player.transform;
            movement.splashPrefab = Host.Prefab("Splash", go => { });
            var magnet = Player.AddComponent<magnetic>();
            magnet.NotificationManagerScript = notifications;
            magnet.validTags = new List<string> { "Loot" };
            Player.AddComponent<SwimmingWake>().ripplePrefab = Host.Prefab("Ripple", go => { });
            var camp = Player.AddComponent<SleepCampLogic>();
            camp.lightingManagerScript = lighting;

            // The HUD: side and bottom panels with the three widget slots, and the help bar.
            var left = WorldUi("Left HUD", hudRoot);
            var right = WorldUi("Right HUD", hudRoot);
            var corner = (RectTransform)right.transform;
            corner.anchorMin = corner.anchorMax = corner.pivot = Vector2.one;
            var bottom = WorldUi("Bottom HUD", hudRoot);
            var widgetBar = WorldUi("Widget Bar", bottom.transform);
            WorldUi("Background", widgetBar.transform).AddComponent<Image>();
            var hud = hudRoot.gameObject.AddComponent<HUDLogic>();
            hud.ActionMapManagerScript = actionMaps;
            hud.LeftHUD = left; hud.RightHUD = right; hud.BottomHUD = bottom;
            hud.widgetSlot1 = WorldUi("Widget 1", widgetBar.transform).AddComponent<Image>();
            hud.widgetSlot2 = WorldUi("Widget 2", widgetBar.transform).AddComponent<Image>();
            hud.widgetSlot3 = WorldUi("Widget 3", widgetBar.transform).AddComponent<Image>();
            hud.widget1TextObj = WorldUi("Widget 1 Text", widgetBar.transform);
            hud.widget1Text = hud.widget1TextObj.AddComponent<TextMeshProUGUI>();
            hud.widget2TextObj = WorldUi("Widget 2 Text", widgetBar.transform);
            hud.widget2Text = hud.widget2TextObj.AddComponent<TextMeshProUGUI>();
            hud.widget3TextObj = WorldUi("Widget 3 Text", widgetBar.transform);
            hud.widget3Text = hud.widget3TextObj.AddComponent<TextMeshProUGUI>();
            hud.toolDurabilityLabelGO = WorldUi("Tool Durability", widgetBar.transform);
            hud.toolDurabilityLabel = hud.toolDurabilityLabelGO.AddComponent<TextMeshProUGUI>();
            hud.waterCanData = ScriptableObject.CreateInstance<WaterCanStorage>();
            var help = hudRoot.gameObject.AddComponent<HelpOverLayLogic>();
            help.HUDLogicScript = hud;
            hud.HelpOverLayLogicScript = help;
            help.widgetHelpLabel1 = WorldUi("Help 1", bottom.transform).AddComponent<TextMeshProUGUI>();
            help.widgetHelpLabel2 = WorldUi("Help 2", bottom.transform).AddComponent<TextMeshProUGUI>();
            help.widgetHelpLabel3 = WorldUi("Help 3", bottom.transform).AddComponent<TextMeshProUGUI>();
            help.widgetAction1 = help.widgetHelpLabel1.gameObject;
            help.widgetAction2 = help.widgetHelpLabel2.gameObject;
            help.widgetAction3 = help.widgetHelpLabel3.gameObject;
            hudRoot.gameObject.AddComponent<mainHUDAnimationLogic>();
            movement.HUDLogicScript = hud;

            // The tool system: hand interaction, the tools' prefabs, carrying and the farm plots.
            var toolObject = new GameObject("Tool System");
            var tools = toolObject.AddComponent<ToolSystem>();
            var router = toolObject.AddComponent<PlayerInputRouter>();
            var carry = toolObject.AddComponent<PushPullLogic>();
            // The farm tools track the plots for sale, being built and built.
            toolObject.AddComponent<FarmToolSystem>().interactiveFarmPlotTags = new List<string> { "Farm4SalePlot", "FarmConstructionRow", "FarmFinalRow" };
            tools.ActionMapManagerScript = actionMaps;
            tools.SystemManagerScript = systems;
            tools.NotificationManagerScript = notifications;
            tools.playerMovementScript = movement;
            tools.holdPoint = holdPoint;
            // The tags that the scene's objects carry, by the tool that works on them.
            tools.interactiveAxeTags = new List<string> { "Tree-Interactive", "DeadTree-Interactive", "Bamboo-Interactive", "AnvilRepairTable" };
            tools.interactivePickAxeTags = new List<string> { "Rock-Interactive", "AnvilRepairTable" };
            tools.interactiveShovelTags = new List<string> { "DeadFoliage-Interactive", "Grass-Interactive", "Mushroom-Interactive" };
            tools.interactiveHammerTags = new List<string> { "BrokenFence" };
            tools.interactiveWaterCanTags = new List<string> { "WaterPoint", "Water-Dirt-Interactive" };
            tools.interactiveSeedTags = new List<string> { "EmptyHole-Interactive" };
            tools.interactiveNetTags = new List<string> { "QuickGroundBug" };
            tools.interactiveHandTags = new List<string> { "Grass-Interactive", "Mushroom-Interactive", "Bush-Interactive", "Rock-Interactive", "DeadFoliage-Interactive", "Pots", "PickUp", "TrashItem" };
            tools.interactiveMasterList = tools.interactiveAxeTags.Concat(tools.interactivePickAxeTags).Concat(tools.interactiveShovelTags)
                .Concat(tools.interactiveHammerTags).Concat(tools.interactiveWaterCanTags).Concat(tools.interactiveSeedTags)
                .Concat(tools.interactiveNetTags).Concat(tools.interactiveHandTags).Distinct().ToList();
            // Awake takes the slingshot's animator from the tool system's children.
            var slingShot = WorldChild("SlingShot", toolObject.transform);
            slingShot.AddComponent<Animator>();
            tools.UseSlingShotScript = slingShot.AddComponent<UseSlingShot>();
            tools.fillImage = WorldUi("Tool Fill", bottom.transform).AddComponent<Image>();
            tools.fillSprites = new[] { WorldSprite("Fill Low"), WorldSprite("Fill Mid"), WorldSprite("Fill High") };
            tools.HealthSlider = WorldUi("Tool Health", bottom.transform).AddComponent<Slider>();
            tools.HealthSlider.gameObject.SetActive(false);
            // The tools' controllers: Idle, then the use state that ToolSystem plays, whose clip calls
            // the impact relay at the swing's peak where the swing lands by an event.
            Animator ToolAnimator(GameObject go, string use, string parameter = null, AnimatorControllerParameterType type = default, string impact = null)
            {
                var clip = new AnimationClip { name = use };
                if (impact != null) clip.AddEvent(new AnimationEvent { functionName = impact, time = 0.35f * clip.length });
                var animator = go.AddComponent<Animator>();
                animator.runtimeAnimatorController = new RuntimeAnimatorController
                {
                    animationClips = new[] { clip },
                    parameters = parameter == null ? new List<AnimatorControllerParameter>() : new List<AnimatorControllerParameter> { new AnimatorControllerParameter { name = parameter, type = type } },
                    states = { new RuntimeAnimatorController.State { name = "Idle" }, new RuntimeAnimatorController.State { name = use, clip = clip } },
                };
                return animator;
            }
            tools.axePrefab = Host.Prefab("Axe", go => ToolAnimator(go, "AxeToolChop", "UseAxe", AnimatorControllerParameterType.Trigger, impact: "OnTreeChopImpact").gameObject.AddComponent<useAxeTool>());
            tools.pickAxePrefab = Host.Prefab("PickAxe", go => ToolAnimator(go, "PickAxeChop", "UsePickAxe", AnimatorControllerParameterType.Bool).gameObject.AddComponent<UsePickAxeTool>());
            tools.shovelPrefab = Host.Prefab("Shovel", go => ToolAnimator(go, "shovelToolDigAnim").gameObject.AddComponent<UseShovelTool>());
            tools.HammerPrefab = Host.Prefab("Hammer", go => { ToolAnimator(go, "HammerAnim", "UseHammer", AnimatorControllerParameterType.Bool, impact: "OnFenceHammerImpact").gameObject.AddComponent<UseHammerTool>(); go.AddComponent<FenceHammerImpactRelay>(); });
            tools.waterCanPrefab = Host.Prefab("WaterCan", go => go.AddComponent<Animator>().gameObject.AddComponent<useWaterCanTool>());
            // The hole a dig leaves: the seed plants only into a breakable with wear left.
            var hole = ScriptableObject.CreateInstance<BreakableScriptable>();
            hole.Durability = 1;
            tools.EmptyHolePrefab = Host.Prefab("Empty Hole", go =>
            {
                go.tag = "EmptyHole-Interactive";
                go.AddComponent<BoxCollider>().isTrigger = true;
                go.AddComponent<breakableLogic>().breakableItem = hole;
            });
            tools.SeedPrefab = Host.Prefab("Planted Seed", go =>
            {
                go.AddComponent<BoxCollider>();
                go.AddComponent<SeedPlantingPresentation>().seedling = WorldChild("Seedling", go.transform).transform;
            });
            tools.poof = Host.Prefab("Poof", go => { });
            camp.closeSmoke = tools.poof;
            magnet.ToolSystemScript = tools;
            carry.Player = Player;
            carry.holdPosition = holdPoint;

            new GameObject("World Object Respawn").AddComponent<interactiveWorldObjRespawn>();
            var compass = WorldUi("Map Compass", right.transform).AddComponent<MapCompassLogic>();
            compass.player = Player.transform;
            compass.distanceLabel = WorldUi("Distance", compass.transform).AddComponent<TextMeshProUGUI>();

            // The garden plot, as the island's plots come: for sale by the garden. Bought with coins it
            // becomes a build chest for dirt and a branch, which once filled turns into a garden plot
            // with six crop spots; the plot's save keeps its build, crops and water.
            var plotData = worldPlotData = ScriptableObject.CreateInstance<PlotSetupFinalScriptable>();
            plotData.lockDuration = 20f;
            var build = ScriptableObject.CreateInstance<FarmPlotConstructionScriptable>();
            build.buildPackRow = worldGardenRow = Host.Prefab("Row Plot", go => WorldGardenPlot(go, plotData));
            build.isPreFinalRowPlot = build.NeedsDirt = build.NeedsBranch = true;
            build.RequiredDirt = 2; build.RequiredBranch = 1;
            var sale = ScriptableObject.CreateInstance<farmPlotBreakableScriptable>();
            sale.Durability = sale.maxDurability = 1;
            sale.FlagStages = new Sprite[0];
            sale.BrokeObject = Host.Prefab("Row Plot Build", go =>
            {
                go.AddComponent<BoxCollider>().size = new Vector3(3f, 0.5f, 2f);
                go.AddComponent<farmPlotBuildStats>().baseData = build;
                go.tag = "FarmConstructionRow";
                // Its outline (child 0) is lit while the player looks at it, with the chest's progress.
                var outline = WorldChild("Outline", go.transform);
                outline.SetActive(false);
                var chest = WorldChild("Chest", go.transform);
                chest.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Chest", bounds = new Bounds(Vector3.zero, Vector3.one * 0.6f) };
                chest.AddComponent<MeshRenderer>();
                var presentation = go.AddComponent<FarmChestPresentation>();
                presentation.chestRoot = chest.transform;
                presentation.outlineRoot = outline;
                presentation.circleSprite = presentation.dirtIcon = presentation.branchIcon = WorldSprite("Resource Icon");
                presentation.completionSmoke = tools.poof;
            });
            var forSale = new GameObject("Plot For Sale") { tag = "Farm4SalePlot" };
            forSale.transform.position = new Vector3(-12f, 0f, -6f);
            forSale.AddComponent<BoxCollider>().size = new Vector3(3f, 0.5f, 2f);
            var salePlot = forSale.AddComponent<FarmPlotbreakableLogic>();
            salePlot.breakableItem = sale;
            salePlot.stableSaveId = "Garden";
            // The outline first: the farm tools light a plot's first child while the player looks at it.
            salePlot.Outline = WorldChild("Outline", forSale.transform);
            salePlot.Outline.SetActive(false);
            salePlot.flag = WorldChild("Flag", forSale.transform);
            salePlot.flag.AddComponent<SpriteRenderer>();
            salePlot.particlePrefab = tools.poof;

            // Map pins: MapNavLogic sits on the map that core's systemManager animates.
            var mapNav = systems.MapAnimator.gameObject.AddComponent<MapNavLogic>();
            mapNav.MapPinnedPositions = new SpriteRenderer[3];
            for (int i = 0; i < 3; i++)
                mapNav.MapPinnedPositions[i] = WorldChild("Map Pin " + (i + 1), mapNav.transform).AddComponent<SpriteRenderer>();

            // Something to work on near the start: a tree, a rock and bamboo.
            worldApple = WorldLoot("Apple", 11);
            var tree = WorldResource("Tree", "Tree-Interactive", new Vector3(6f, 0f, 6f), tools, hud, go =>
            {
                var chopCamera = WorldChild("Chop Camera", go.transform).AddComponent<CinemachineCamera>();
                chopCamera.gameObject.SetActive(false);
                go.AddComponent<TreeChopPresentation>().Configure(chopCamera, WorldChild("Axe Anchor", go.transform).transform, Vector3.up * 1.2f);
                go.AddComponent<TreeAppleDrop>().applePrefab = worldApple;
            });
            // The felled trunk in the tree's broken prefab falls, then poofs away.
            var fallen = WorldChild("Fallen Tree", tree.GetComponent<breakableLogic>().breakableItem.BrokeObject.transform);
            fallen.AddComponent<BrokenTreeScript>().objectToInstantiate = tools.poof;
            WorldResource("Rock", "Rock-Interactive", new Vector3(-6f, 0f, 6f), tools, hud);
            WorldResource("Bamboo", "Bamboo-Interactive", new Vector3(0f, 0f, 9f), tools, hud);
            // A second tree beside the first: a region lets half of its trees be felled and dug out.
            Object.Instantiate(tree, tree.transform.position + new Vector3(3f, 0f, -2f), Quaternion.identity).name = "Tree";
            // A third on the way to the dock: the dock project asks for five logs, more than two trees give.
            Object.Instantiate(tree, new Vector3(20f, 0f, -1f), Quaternion.identity).name = "Tree";
            // Shaken trees drop nuts and branches; a dig turns up dirt; the camp's recovery
            // supplies are branches, pebbles and logs.
            var shakeLoot = worldShakeLoot = ScriptableObject.CreateInstance<TreeShakeLootTable>();
            shakeLoot.nut = WorldLoot("Nut", 17);
            shakeLoot.branch = WorldLoot("Branch", 1);
            Assets.Register("TreeShakeLoot", () => shakeLoot);
            var dirt = WorldLoot("Dirt", CardDatabase.DirtCardID);
            Assets.Register("Loot/DigDirt", () => dirt);
            Assets.Register("ToolRecovery/Branch", () => shakeLoot.branch);
            var pebble = WorldLoot("Pebble", 3);
            Assets.Register("ToolRecovery/Pebble", () => pebble);
            var log = WorldLoot("Log", 2);
            Assets.Register("ToolRecovery/Log", () => log);

            // Grass beside the plots, picked by hand or dug with the shovel: cut, it drops a seed (mostly
            // a tree seed, sometimes a carrot or pepper seed) and sometimes dirt.
            worldCutGrass = Host.Prefab("Cut Grass", go =>
            {
                var drops = go.AddComponent<FarmGatheringDrops>();
                drops.dirtPickup = dirt;
                drops.cropSeedPickups = new[] { WorldLoot("Seed", 5), WorldLoot("Carrot Seed", 74), WorldLoot("Pepper Seed", 75) };
            });
            for (int i = 0; i < 3; i++) WorldGrass(new Vector3(-16f - 1.5f * i, 0f, 2f), tools, hud);

            // Dead foliage that the shovel digs out, and a broken fence that the hammer mends.
            var foliage = new GameObject("Dead Foliage") { tag = "DeadFoliage-Interactive" };
            foliage.transform.position = new Vector3(-9f, 0f, 2f);
            foliage.AddComponent<BoxCollider>().center = Vector3.up * 0.5f;
            foliage.AddComponent<DeadFoliage>();
            var fence = WorldResource("Broken Fence", "BrokenFence", new Vector3(9f, 0f, -1f), tools, hud);
            fence.GetComponent<breakableLogic>().breakableItem.AllRockPrefabs = new[] { Host.Prefab("Fence", go =>
            {
                go.AddComponent<BoxCollider>().size = new Vector3(2f, 1.2f, 0.2f);
                go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Fence", bounds = new Bounds(Vector3.up * 0.6f, new Vector3(2f, 1.2f, 0.2f)) };
                go.AddComponent<MeshRenderer>();
            }) };

            // A vine across the path, cut by three hand hits or one axe swing.
            var vine = new GameObject("Vine");
            vine.transform.position = new Vector3(-3f, 1f, 3f);
            vine.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 0.3f);
            vine.AddComponent<VineAxeCuttable>().Configure(tools.poof);

            // A garden gate: its leaf swings on the pivot of the animator that has GateOpen, whose bool on
            // plays the GateOpen clip (its creak) and off goes back to "New State", the closed one (its latch).
            var gate = new GameObject("Garden Gate");
            gate.transform.position = new Vector3(12f, 0f, -5f);
            var gateAnimator = WorldChild("Gate Leaf", gate.transform).AddComponent<Animator>();
            gateAnimator.runtimeAnimatorController = new RuntimeAnimatorController
            {
                parameters = { new AnimatorControllerParameter { name = "GateOpen", type = AnimatorControllerParameterType.Bool } },
                states = { new RuntimeAnimatorController.State { name = "New State" },
                    new RuntimeAnimatorController.State { name = "GateOpen", clip = new AnimationClip { name = "GateOpen" } } },
                transitions = { new RuntimeAnimatorController.Transition { to = "GateOpen", parameter = "GateOpen" },
                    new RuntimeAnimatorController.Transition { to = "New State", parameter = "GateOpen", value = false } },
            };
            var innerGate = WorldChild("Inner Gate", WorldChild("Pivot Point", gateAnimator.transform).transform);
            innerGate.AddComponent<BoxCollider>().size = new Vector3(2f, 1.2f, 0.1f);
            gate.AddComponent<GateInteract>().anim = gateAnimator;

            // The sea off the south shore: a flat surface mesh over a trigger volume.
            WorldSea("Sea", new Vector3(0f, 0.6f, -60f), new Vector2(40f, 30f));

            // A loose clay pot by the camp: carried by hand, it shatters on a hard landing and comes back.
            var pot = new GameObject("Clay Pot") { tag = "Pots" };
            pot.transform.position = new Vector3(2.5f, 0.5f, -7f);
            pot.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.6f, 0.5f);
            pot.AddComponent<Rigidbody>();
            pot.AddComponent<WorldObjRespawn>().HitEffect = tools.poof;
            pot.AddComponent<BreakOnDrop>();

            // The camp's record player (the HQ room is built later by home): a disc on a deck with
            // its tonearm; a hand press changes the record on the sound manager's record slot.
            var recordPlayer = new GameObject("Record Player");
            recordPlayer.transform.position = new Vector3(-4f, 0.8f, -8f);
            recordPlayer.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.2f, 0.5f);
            var record = WorldChild("Record", recordPlayer.transform);
            var vinyl = WorldChild("Vinyl", record.transform);
            vinyl.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Vinyl", bounds = new Bounds(Vector3.zero, new Vector3(0.3f, 0.01f, 0.3f)) };
            vinyl.AddComponent<MeshRenderer>();
            var tonearm = WorldChild("Tonearm", recordPlayer.transform);
            tonearm.transform.localPosition = new Vector3(0.2f, 0.05f, 0.15f);
            var deck = recordPlayer.AddComponent<RecordPlayerInteraction>();
            deck.record = record.transform;
            deck.tonearm = tonearm.transform;
            deck.tonearmNeedle = new Vector3(-0.15f, 0f, -0.1f);
            deck.songs = new[] { new AudioClip { name = "Record 1" }, new AudioClip { name = "Record 2" } };

            InputDriver.Wire(PlayerInput, "MoveMap", movement);
            InputDriver.Wire(PlayerInput, "UseToolMap/UseAnyTool", router.UseAnyTool);
            InputDriver.Wire(PlayerInput, "UseToolMap/Close", ctx => { if (ctx.performed) tools.OnClose(); });
            InputDriver.Wire(PlayerInput, "DefaultMap", help);
            InputDriver.Wire(PlayerInput, "MapMap", mapNav);
        }

        // The world's cards: bamboo and nuts that break and shake loot gives; the farm's seed cards
        // (each plants its crop) and the crops that a harvest gives.
        static CardID[] WorldCards()
        {
            var seeds = new[] { (73, "Mushroom Seed", CropType.Mushroom), (74, "Carrot Seed", CropType.Carrot), (75, "Pepper Seed", CropType.Pepper) };
            var crops = new[] { Card(10, "Bamboo", CardID.CardType.Mineral), Card(17, "Nuts", CardID.CardType.food),
                Card(18, "Mushroom", CardID.CardType.food), Card(29, "Carrot", CardID.CardType.food), Card(138, "Pepper", CardID.CardType.food) };
            // The tree seed (no crop) that plants into a dug hole.
            var treeSeed = Card(5, "Seed", CardID.CardType.Ingredient, ToolSystem.ToolType.Seed);
            return seeds.Select(seed =>
            {
                var card = Card(seed.Item1, seed.Item2, CardID.CardType.Ingredient);
                card.cropType = seed.Item3;
                card.cropPrefab = Host.Prefab(seed.Item3 + " Crop", go => go.AddComponent<MeshRenderer>());
                return card;
            }).Concat(crops).Append(treeSeed).ToArray();
        }

        static PlotSetupFinalScriptable worldPlotData;
        // The garden plot that a bought plot's build turns into.
        static GameObject worldGardenRow;
        static TreeShakeLootTable worldShakeLoot;
        static GameObject worldApple, worldCutGrass;

        // A tuft of grass (the world's and the garden lesson's): one hit cuts it into its seed and
        // dirt drops, and it regrows.
        static void WorldGrass(Vector3 position, ToolSystem tools, HUDLogic hud)
        {
            var grass = WorldResource("Grass", "Grass-Interactive", position, tools, hud).GetComponent<breakableLogic>().breakableItem;
            grass.Durability = grass.maxDurability = 1;
            grass.BrokeObject = worldCutGrass;
        }

        static void WorldHarvest(PlotSetupFinalScriptable data, CardManager cards)
        {
            data.carrotHarvest = cards.GetCardById(29);
            data.mushroomHarvest = cards.GetCardById(18);
            data.pepperHarvest = cards.GetCardById(138);
        }

        // The loot pickups' cards come from the card catalogue, built after the world: they are
        // handed over in BuildWorldLate.
        static readonly List<(cardInfo info, int card)> worldLootCards = new List<(cardInfo, int)>();

        // A loose pickup of one card: it falls, the magnet pulls it ("Loot") and a tap collects it.
        static GameObject WorldLoot(string name, int card)
        {
            return Host.Prefab(name, go =>
            {
                go.tag = "Loot";
                go.AddComponent<SphereCollider>().radius = 0.2f;
                go.AddComponent<Rigidbody>();
                go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(Vector3.zero, Vector3.one * 0.3f) };
                go.AddComponent<MeshRenderer>();
                worldLootCards.Add((go.AddComponent<cardInfo>(), card));
            });
        }

        // The world's objects that start after the story's: the weather asks at its start whether the
        // tutorial is done (which the tutorial manager's start restores); and the loot's cards.
        static partial void BuildWorldLate()
        {
            var lighting = Object.FindAnyObjectByType<lightingManager>(FindObjectsInactive.Include);
            var right = Object.FindAnyObjectByType<HUDLogic>(FindObjectsInactive.Include).RightHUD;
            // Weather, with its fog/rain/wind objects and the day and night icons.
            var weather = new GameObject("Weather").AddComponent<WeatherLogic>();
            weather.LightingManagerScript = lighting;
            weather.soundManagerScript = Object.FindAnyObjectByType<soundManager>(FindObjectsInactive.Include);
            weather.gameObject.AddComponent<GroundRainPuddles>();
            weather.fogWeather = new GameObject("Fog"); weather.fogWeather.SetActive(false);
            weather.rainWeather = new GameObject("Rain"); weather.rainWeather.SetActive(false);
            weather.windWeather = new GameObject("Wind"); weather.windWeather.SetActive(false);
            weather.dayTimeWeatherIcon = WorldUi("Day Weather", right.transform).AddComponent<Image>();
            weather.nightTimeWeatherIcon = WorldUi("Night Weather", right.transform).AddComponent<Image>();
            var cards = Object.FindAnyObjectByType<CardManager>(FindObjectsInactive.Include);
            foreach (var (info, card) in worldLootCards) info.cardID = cards.GetCardById(card);
            WorldHarvest(worldPlotData, cards);
            worldLootCards.Clear();

            // The slingshot's rock (cards builds the slingshot): a tree it hits drops an apple, a nut
            // or a branch.
            var slingRock = Object.FindAnyObjectByType<VelocityThrowCardLogic>(FindObjectsInactive.Include).RockPrefab;
            slingRock.AddComponent<slingRockDestroy>().treeLoot = new[] { worldShakeLoot.nut, worldShakeLoot.branch, worldApple };
        }

        static GameObject WorldUi(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        static Sprite WorldSprite(string name)
        {
            var sprite = Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), Vector2.zero);
            sprite.name = name;
            return sprite;
        }

        static GameObject WorldChild(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go;
        }

        // A sea: a flat surface mesh (its size across x and z) over a 2 m deep trigger volume that is swum.
        static void WorldSea(string name, Vector3 surface, Vector2 size)
        {
            var sea = new GameObject(name);
            sea.transform.position = surface;
            sea.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Sea", bounds = new Bounds(Vector3.zero, new Vector3(size.x, 0f, size.y)) };
            var volume = WorldChild("Sea Volume", sea.transform);
            var collider = volume.AddComponent<BoxCollider>();
            collider.isTrigger = true;
            collider.center = Vector3.down * 1f;
            collider.size = new Vector3(size.x, 2f, size.y);
            volume.AddComponent<Swimming>();
        }

        // A box of border rocks whose faces can't be climbed.
        static void BorderRocks(Vector3 center, Vector3 size)
        {
            var rocks = new GameObject("Border Rocks");
            rocks.transform.position = center;
            rocks.AddComponent<BoxCollider>().size = size;
            rocks.AddComponent<UnclimbableSurface>().allowWalkableFaces = false;
        }

        // A built garden plot (tag FarmFinalRow, where the farm tools plant): its highlight (child 0)
        // and its row of crop spots (child 1).
        static void WorldGardenPlot(GameObject garden, PlotSetupFinalScriptable plotData)
        {
            garden.tag = "FarmFinalRow";
            garden.AddComponent<BoxCollider>().size = new Vector3(3f, 0.5f, 2f);
            var plot = garden.AddComponent<PlotFinalSetupLogic>();
            plot.basePlotData = plotData;
            WorldChild("Highlight", garden.transform).SetActive(false);
            var row = WorldChild("Final Row", garden.transform);
            plot.spawnPoints = new Transform[plotData.maxFill];
            for (int i = 0; i < plot.spawnPoints.Length; i++)
            {
                plot.spawnPoints[i] = WorldChild("Crop Spot " + (i + 1), row.transform).transform;
                plot.spawnPoints[i].localPosition = new Vector3(i % 3 - 1f, 0f, i / 3 - 0.5f);
            }
        }

        // A resource to break, its children as the tools read them: 0 the outline (with the health
        // slider), 1 the hit effect, 2 the model (grass's and mushrooms' with the shovel's hold
        // point), 3 the tool camera with its hold point. Broken, it
        // drops two pickups: logs from a tree, bamboo from bamboo, a rock and coal from a rock. It regrows as
        // built here (with the caller's extras), workable again.
        static GameObject WorldResource(string name, string tag, Vector3 position, ToolSystem tools, HUDLogic hud, System.Action<GameObject> extras = null)
        {
            var item = ScriptableObject.CreateInstance<BreakableScriptable>();
            item.name = name;
            item.respawnDelay = 30f;
            GameObject loot = WorldLoot(name + " Loot", tag == "Rock-Interactive" ? 4 : tag == "Bamboo-Interactive" ? 10 : 2);
            GameObject coal = tag == "Rock-Interactive" ? WorldLoot(name + " Coal", 12) : null;
            item.BrokeObject = Host.Prefab(name + " Broken", go =>
            {
                var drops = go.AddComponent<particleLogic>();
                // Rocks give stone and coal, as the pickaxe lesson says.
                drops.guaranteedObjects = tag == "Rock-Interactive" ? new[] { loot, coal } : new[] { loot, loot };
                drops.dropsPerBreak = 0;
                // A felled tree leaves its stump, which the shovel digs and the water can waters.
                if (tag == "Tree-Interactive") go.AddComponent<BoxCollider>().size = new Vector3(1f, 0.6f, 1f);
            });
            item.AllRockPrefabs = new[] { Host.Prefab(name, Build) };
            var placed = new GameObject(name);
            placed.transform.position = position;
            Build(placed);
            return placed;

            void Build(GameObject resource)
            {
                resource.tag = tag;
                var body = resource.AddComponent<BoxCollider>();
                body.center = Vector3.up * 1.5f;
                body.size = new Vector3(1f, 3f, 1f);
                var outline = WorldChild("Outline", resource.transform);
                outline.SetActive(false);
                var health = WorldUi("Health", outline.transform);
                health.tag = "HealthSlider";
                var slider = health.AddComponent<Slider>();
                slider.maxValue = item.maxDurability;
                slider.fillRect = WorldUi("Fill", health.transform).GetComponent<RectTransform>();
                slider.fillRect.gameObject.AddComponent<Image>();
                WorldChild("Hit Effect", resource.transform).SetActive(false);
                var model = WorldChild("Model", resource.transform);
                model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(Vector3.up * 1.5f, new Vector3(1f, 3f, 1f)) };
                model.AddComponent<MeshRenderer>();
                // Grass and mushrooms are dug where they grow: the shovel follows this point, read
                // before the tool camera's (inactive) hold point.
                if (tag == "Grass-Interactive" || tag == "Mushroom-Interactive") WorldChild("Shovel Hold Point", model.transform);
                var toolCamera = WorldChild("Tool Camera", resource.transform);
                toolCamera.transform.localPosition = new Vector3(0f, 1.2f, -2f);
                toolCamera.AddComponent<CinemachineCamera>();
                toolCamera.SetActive(false);
                WorldChild("Hold Point", toolCamera.transform).transform.localPosition = new Vector3(0f, -0.2f, 1.2f);
                var breakable = resource.AddComponent<breakableLogic>();
                breakable.breakableItem = item;
                breakable.ToolSystemScript = tools;
                breakable.HUDLogicScript = hud;
                extras?.Invoke(resource);
            }
        }
    }
}
