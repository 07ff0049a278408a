// The Main scene's boat part: the boat with its hull, deck, captain, tutorial checkpoints,
// merchant tables and its arrival mark off the beach; the dock project's terminal and manager with
// its stages and cameras; a small boat sailing its own route; and the shop, pack, confetti and
// end-card data the boat's jobs load.
using System.Linq;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;

namespace GameStart
{
    public static partial class Scenes
    {
        static partial void BuildBoat()
        {
            var cards = Object.FindAnyObjectByType<CardManager>(FindObjectsInactive.Include);
            CardID CardOf(int id) => cards != null ? cards.cardIDs.FirstOrDefault(c => c != null && c.idNumber == id) : null;
            Sprite Blank() => Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), new Vector2(.5f, .5f));

            // Data: the merchant's stock (a display that can be selected on the table), the pack artwork,
            // the docking confetti and the departure end card.
            var stockDisplay = Host.Prefab("Boat Stock Display", go =>
            {
                go.AddComponent<BoxCollider>().size = new Vector3(.3f, .2f, .3f);
                BoatBox("Body_Stock", go.transform, Vector3.zero, new Vector3(.3f, .2f, .3f));
            });
            Assets.Register("Story/BoatShopCatalog", () =>
            {
                var catalog = ScriptableObject.CreateInstance<BoatShopCatalog>();
                foreach (var (id, coins) in new[] { (11, 4), (2, 6), (1, 5) })
                    if (CardOf(id) != null) catalog.items.Add(new BoatShopCatalog.Item { card = CardOf(id), displayPrefab = stockDisplay, coins = coins, quantity = 1 });
                return catalog;
            });
            // The produce barrels that replace the flower ladder (the mystery packs and the apples).
            Assets.Register(BoatDailyMerchantRoutine.ProduceCatalogPath, () =>
            {
                var catalog = ScriptableObject.CreateInstance<BoatShopCatalog>();
                if (CardOf(16) != null) catalog.items.Add(new BoatShopCatalog.Item { card = CardOf(16), displayPrefab = stockDisplay, coins = 2, quantity = 1 });
                return catalog;
            });
            Assets.Register("Story/BoatProduceBarrel", () => Host.Prefab("Produce Barrel", go =>
                BoatBox("Body_Barrel", go.transform, Vector3.zero, new Vector3(1f, 1f, .5f))));
            Assets.Register("UI/BoatPurchasePackAssets", () =>
            {
                var assets = ScriptableObject.CreateInstance<BoatPurchasePackAssets>();
                assets.cardBack = Blank(); assets.newCardStar = Blank(); assets.whitePack = Blank();
                assets.packDetails = Blank(); assets.packLogo = Blank();
                assets.cardBackTemplate = CardOf(24);
                return assets;
            });
            Assets.Register(DockArrivalConfetti.ResourcePath, () => Host.Prefab("DockArrivalConfetti", go =>
            {
                go.AddComponent<ParticleSystem>();
                go.AddComponent<ParticleSystemRenderer>();
            }));
            // The built dock's refined boards (marked by their DockPlankLayout) and their reveal.
            Assets.Register(DockPlankLayout.BoardsResource, () => Host.Prefab("Refined Dock Boards", go =>
            {
                go.AddComponent<DockPlankLayout>();
                BoatBox("Boards", go.transform, Vector3.zero, new Vector3(6f, .2f, 2f));
            }));
            Assets.Register(DockPlankLayout.ControllerResource, () => new RuntimeAnimatorController { name = "Reveal" });
            Assets.Register("BoatDepartureEndCardAssets", () =>
            {
                var assets = ScriptableObject.CreateInstance<BoatDepartureEndCardAssets>();
                assets.card = Blank();
                return assets;
            });

            // The boat: hull and deck, the exit barrier, the rails, the walls that keep the player
            // aboard, the accessories of the voyage and of the docked shop, and the boarding boards.
            // Its deck lies 0.89 below the boat's origin (where the boarding ramp meets it), and the
            // boat rides that high, so the deck is level with the island's ground and the dock.
            var boat = new GameObject("Boat");
            boat.transform.position = new Vector3(75f, .89f, 20f);
            var model = new GameObject("Model").transform;
            model.SetParent(boat.transform, false);
            BoatBox("Body_28", model, new Vector3(0f, -1.39f, 0f), new Vector3(4f, 1f, 10f));
            var deck = new GameObject("Upper Deck").transform;
            deck.SetParent(boat.transform, false);
            foreach (var point in new[] { "NonExitPoint", "ExitPoint" })
            {
                var barrier = new GameObject(point, typeof(BoxCollider));
                barrier.transform.SetParent(deck, false);
                barrier.transform.localPosition = new Vector3(2f, -.39f, 0f);
                barrier.GetComponent<BoxCollider>().size = new Vector3(.2f, 2f, 3f);
            }
            // The rail on the dock side (port, -x: the dock lies west of the berth) gives way to the
            // boards once moored; so does that side's safe wall (OpenDockFacingColliders).
            var rail = new GameObject("SideRail", typeof(BoxCollider));
            rail.transform.SetParent(boat.transform, false);
            rail.transform.localPosition = new Vector3(-1.95f, -.39f, 0f);
            rail.GetComponent<BoxCollider>().size = new Vector3(.1f, 1f, 8f);
            var walls = new GameObject("Boat Safe Walls");
            walls.transform.SetParent(boat.transform, false);
            foreach (var (center, size) in new[] { (new Vector3(-2.05f, .11f, 0f), new Vector3(.1f, 2f, 10f)), (new Vector3(2.05f, .11f, 0f), new Vector3(.1f, 2f, 10f)),
                (new Vector3(0f, .11f, 5.05f), new Vector3(4.2f, 2f, .1f)), (new Vector3(0f, .11f, -5.05f), new Vector3(4.2f, 2f, .1f)) })
            {
                var wall = walls.AddComponent<BoxCollider>();
                wall.center = center;
                wall.size = size;
            }
            new GameObject("StartAccessories").transform.SetParent(boat.transform, false);
            var docked = new GameObject("Docked-Accessories");
            docked.transform.SetParent(boat.transform, false);
            // The first table, on the deck to starboard, aft of the boarding aisle, holds the editor cards' boxes;
            // the second shows the day's stock.
            var editorTable = new GameObject("Table 1").transform;
            editorTable.SetParent(docked.transform, false);
            editorTable.localPosition = new Vector3(1.35f, -.89f, -1.8f);
            BoatBox("Body_01", editorTable, new Vector3(0f, .8f, 0f), new Vector3(1.2f, .1f, .8f));
            var table = new GameObject("Table 2").transform;
            table.SetParent(docked.transform, false);
            table.localPosition = new Vector3(0f, -.89f, 2f);
            for (int i = 0; i < BoatTableStock.SpotsPerTable; i++)
            {
                var spot = new GameObject("Merchant Spot " + (i + 1)).transform;
                spot.SetParent(table, false);
                spot.localPosition = new Vector3((i - 1) * .4f, .05f, 0f);
            }
            var ladder = new GameObject("Flower Ladder").transform;
            ladder.SetParent(docked.transform, false);
            ladder.localPosition = new Vector3(0f, -.49f, 3.8f);
            BoatBox("Body_Ladder", ladder, Vector3.zero, new Vector3(2.6f, .8f, .8f));
            docked.SetActive(false);
            // The boarding boards, hidden until the boat moors: on the dock side, at the deck's height.
            var boards = new GameObject("Walk on Boards");
            boards.transform.SetParent(boat.transform, false);
            boards.transform.localPosition = new Vector3(-3f, -.94f, 0f);
            BoatBox("Plank", boards.transform, Vector3.zero, new Vector3(2f, .1f, 1f));
            boards.SetActive(false);
            var sea = new[] { new Vector3(75f, 0f, 20f), new Vector3(95f, 0f, 50f), new Vector3(115f, 0f, 20f) }
                .Select((p, i) => { var wp = new GameObject("Boat WP " + (i + 1)).transform; wp.position = p; return wp; }).ToArray();
            var arrive = new GameObject("Boat-Arrive-WP").transform;
            arrive.position = new Vector3(61f, 0f, 22f);
            var voyage = boat.AddComponent<NPCBoatTest>();
            Set(voyage, "loopWaypoints", sea);
            Set(voyage, "exitDestination", arrive);
            voyage.boatWalls = walls;

            // The captain at the helm, the tutorial checkpoints, and the suitcase carried off the boat.
            var captain = new GameObject("Captain", typeof(SpriteRenderer), typeof(CapsuleCollider)) { tag = "NPC" };
            captain.transform.SetParent(boat.transform, false);
            captain.transform.localPosition = new Vector3(0f, -.89f, -3f);
            captain.AddComponent<BoatCaptainMovement>().animator = captain.AddComponent<Animator>();
            var captainData = ScriptableObject.CreateInstance<NPCDialogueData>();
            captainData.name = captainData.npcName = captainData.saveId = "Captain";
            captainData.NPCInkStoryJson = Resources.Load<TextAsset>("BoatCaptainSales");
            captain.AddComponent<NPCSharedLogic>().dialogueData = captainData;
            var tutorial = new GameObject("Boat Tutorial");
            tutorial.transform.SetParent(boat.transform, false);
            var checkpoint = new GameObject("Checkpoint 1", typeof(BoxCollider));
            checkpoint.transform.SetParent(tutorial.transform, false);
            checkpoint.GetComponent<BoxCollider>().isTrigger = true;
            checkpoint.AddComponent<CheckpointTrigger>().barrier = deck.Find("NonExitPoint").gameObject;
            var checkpoints = tutorial.AddComponent<boatTutorialManager>();
            Set(checkpoints, "checkpoints", new[] { checkpoint });
            // The checkpoint is the captain's mate by the rail, in front of where the player wakes (aboard,
            // a child of the boat): talking to him in his zone (the deck about him) opens the boat's exit, shows the next
            // checkpoint and sets the boat for the island, as the scene wired the checkpoint.
            checkpoint.tag = "NPC";
            checkpoint.transform.localPosition = new Vector3(0f, -.69f, 1.5f);
            checkpoint.GetComponent<BoxCollider>().size = new Vector3(4f, 1f, 6f);
            var mate = ScriptableObject.CreateInstance<NPCDialogueData>();
            mate.name = mate.npcName = "Captain's Mate";
            mate.saveId = "BoatCheckpoint";
            mate.NPCInkStoryJson = Resources.Load<TextAsset>("Story/BoatCheckpoint");
            checkpoint.AddComponent<CapsuleCollider>().center = Vector3.up;
            checkpoint.AddComponent<UnityEngine.AI.NavMeshAgent>();
            Set(checkpoint.AddComponent<NPCMoveTest>(), "NPCAnim", checkpoint.AddComponent<Animator>());
            checkpoint.AddComponent<NPCSharedLogic>().dialogueData = mate;
            checkpoint.GetComponent<CheckpointTrigger>().onComplete.AddListener(checkpoints.AdvanceCheckpoint);
            checkpoint.GetComponent<CheckpointTrigger>().onComplete.AddListener(() => voyage.SetExitDestination(arrive));
            if (Player != null) Player.transform.SetParent(boat.transform, true);
            // Standing on the deck (the controller's middle a metre above it), where the world put him.
            if (Player != null) Player.transform.localPosition = new Vector3(Player.transform.localPosition.x, .11f, Player.transform.localPosition.z);
            var suitcase = new GameObject("Suitcase", typeof(BoxCollider));
            suitcase.transform.SetParent(boat.transform, false);
            suitcase.transform.localPosition = new Vector3(-1f, -.69f, 1f);
            suitcase.AddComponent<BoatPickupMarker>();

            // The dock: its three stages (broken, under construction, built with the boat's berth),
            // the terminal with its sliders and cinematic cameras, and the manager that starts it.
            var dockRoot = new GameObject("Dock Terminal") { tag = "DockUpgradeTerminal" };
            dockRoot.transform.position = new Vector3(30f, 0f, 0f);
            // Its first child is the outline that aiming shows; the storage chest opens on use. The chest
            // stands beside the dock's boards (z -1 to 1), clear of the walk to the boat.
            new GameObject("Outline").transform.SetParent(dockRoot.transform, false);
            var chestLayer = new GameObject("AnimLayer").transform;
            chestLayer.SetParent(dockRoot.transform, false);
            var chest = BoatBox("StorageChest", chestLayer, new Vector3(0f, .5f, -1.6f), new Vector3(1.2f, 1f, .8f));
            var tools = Object.FindAnyObjectByType<ToolSystem>(FindObjectsInactive.Include);
            if (tools != null) tools.DockTerminal = chest.AddComponent<Animator>();
            var terminal = dockRoot.AddComponent<DockUpgradeTerminal>();
            terminal.upgradeData = ScriptableObject.CreateInstance<DockUpgradeData>();
            terminal.basic = new GameObject("Basic Dock"); terminal.basic.transform.SetParent(dockRoot.transform, false);
            terminal.level2 = new GameObject("Dock Construction"); terminal.level2.transform.SetParent(dockRoot.transform, false);
            terminal.level3 = new GameObject("Built Dock"); terminal.level3.transform.SetParent(dockRoot.transform, false);
            var berth = terminal.level3.transform;
            foreach (var part in new[] { "BuiltDock", "AnimLayer", "Boat Dock" }) { var child = new GameObject(part).transform; child.SetParent(berth, false); berth = child; }
            // The generic boards that the refined ones replace, on the animated layer of the built dock.
            berth.parent.gameObject.AddComponent<Animator>();
            new GameObject("Build Bridge").transform.SetParent(berth.parent, false);
            terminal.level1Animator = terminal.basic.AddComponent<Animator>();
            terminal.level2Animator = terminal.level2.AddComponent<Animator>();
            Transform dockHud = HudCanvas != null ? HudCanvas.transform : dockRoot.transform;
            terminal.logsSlider = BoatSlider("Dock Logs", dockHud);
            terminal.coalSlider = BoatSlider("Dock Coal", dockHud);
            terminal.coinsSlider = BoatSlider("Dock Coins", dockHud);
            terminal.DockUpgradeCamera = BoatCamera("DockUpgradeCamera", dockRoot.transform);
            terminal.DockBoatCam = BoatCamera("DockBoatCam", dockRoot.transform);
            terminal.DockProjectStartCamera = BoatCamera("DockProjectStartCamera", dockRoot.transform);
            terminal.DockTerminal = dockRoot;
            new GameObject("DockManager").AddComponent<DockManager>().dock = terminal;
            new GameObject("DockUpgrade").AddComponent<DockUpgrade>();

            // A small boat sailing its own route off the coast.
            var skiff = new GameObject("Boat Nav");
            skiff.transform.position = new Vector3(-60f, 0f, 60f);
            Set(skiff.AddComponent<BoatNav>(), "waypoints", new[] { new Vector3(-60f, 0f, 60f), new Vector3(-20f, 0f, 80f) }
                .Select((p, i) => { var wp = new GameObject("Skiff WP " + (i + 1)).transform; wp.position = p; return wp; }).ToArray());
        }

        /// A box-shaped mesh body with its collider, as the boat's and dock's models are measured by.
        static GameObject BoatBox(string name, Transform parent, Vector3 localPosition, Vector3 size)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++) corners[i] = Vector3.Scale(size * .5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            var mesh = new Mesh { name = name, vertices = corners };
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        static Slider BoatSlider(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Slider));
            go.transform.SetParent(parent, false);
            return go.GetComponent<Slider>();
        }

        static GameObject BoatCamera(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<CinemachineCamera>();
            go.SetActive(false);
            return go;
        }
    }
}
