// The Main scene's cards part: the card catalogue, the inventory hand and its held card, card
// actions with the portable craft table and grill, the crafting table's HUD, upgrades, widgets,
// trash pickup with its bin, the garden plot's bars, the slingshot and the storage chest, with the
// references the scene held.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;

namespace GameStart
{
    public static partial class Scenes
    {
        static partial void BuildCards()
        {
            Assets.Register("UI/CardQuantityBadge", () => Host.Prefab("CardQuantityBadge", go =>
            {
                go.AddComponent<RectTransform>().sizeDelta = new Vector2(72, 72);
                go.AddComponent<Image>();
                CardsUi("Count", go.transform).AddComponent<TextMeshProUGUI>();
            }));

            // The catalogue: the demo's cards that the jobs use (the radio and the letters are the
            // story's). Tools wear down; food, materials and stations stack.
            var hand = Card(31, "Hand", CardID.CardType.Tool, ToolSystem.ToolType.Hand);
            var axe = Card(46, "Axe", CardID.CardType.Tool, ToolSystem.ToolType.Axe);
            var logs = Card(2, "Logs", CardID.CardType.Mineral);
            var branch = Card(1, "Branch", CardID.CardType.Mineral);
            var apple = Card(11, "Apple", CardID.CardType.food);
            var rawFish = Card(36, "Raw Fish", CardID.CardType.Ingredient);
            var cookedFish = Card(77, "Cooked Fish", CardID.CardType.food);
            var bbq = Card(32, "BBQ", CardID.CardType.work);
            var table = Card(34, "Craft Table", CardID.CardType.work);
            var tent = Card(47, "Tent", CardID.CardType.work);
            var slingshot = Card(30, "Slingshot", CardID.CardType.Tool, ToolSystem.ToolType.SlingShot);
            var rock = Card(4, "Rock", CardID.CardType.Mineral);
            var walkie = Card(CardDatabase.WalkieTalkieCardID, "Walkie Talkie", CardID.CardType.Tool, ToolSystem.ToolType.WalkieTalkie);
            var letter = Card(97, "Letter", CardID.CardType.nonStackingCard);
            var back = Card(24, "Back", CardID.CardType.menu);
            var coins = Card(CardID.CoinCardId, "Coins", CardID.CardType.menu);
            // The other cards that the story's quests and the tools look up by id.
            var more = new[]
            {
                Card(90, "Dirt", CardID.CardType.Mineral), Card(12, "Coal", CardID.CardType.Mineral),
                Card(35, "Fishing Rod", CardID.CardType.Tool, ToolSystem.ToolType.FishingRod),
                Card(45, "Pickaxe", CardID.CardType.Tool, ToolSystem.ToolType.PickAxe),
                Card(49, "Shovel", CardID.CardType.Tool, ToolSystem.ToolType.Shovel),
                Card(59, "Water Can", CardID.CardType.Tool, ToolSystem.ToolType.WaterCan),
                Card(70, "Garden Plot", CardID.CardType.placePlot),
                Card(76, "Hammer", CardID.CardType.Tool, ToolSystem.ToolType.Hammer),
                Card(88, "Net", CardID.CardType.Tool, ToolSystem.ToolType.Net),
                // Cecil's tutorial: the berries his first quests ask for (the world's mushrooms too), and the apples of his starter pack.
                Card(15, "Berry", CardID.CardType.food), Card(16, "Apples", CardID.CardType.food),
            };
            // Cards that the loot table and the grill's hand look up.
            var looked = new[]
            {
                Card(3, "Pebble", CardID.CardType.Mineral),
                Card(43, "Kabob", CardID.CardType.Ingredient), Card(53, "Steak", CardID.CardType.Ingredient),
            };
            axe.maximumDurability = 20; slingshot.maximumDurability = 20;
            axe.isBreakable = true; axe.isCraftable = true;
            // The tools' recipes: logs and branches (the slingshot's, branches and a rock).
            var axeRecipe = Recipe(axe, logs, 2, branch, 1);
            CardID Tool(int id) => more.Single(c => c.idNumber == id);
            Recipe(Tool(45), logs, 2, branch, 2); Recipe(Tool(49), logs, 2, branch, 1);
            Recipe(Tool(59), branch, 2, logs, 1); Recipe(Tool(76), logs, 1, branch, 2);
            Recipe(slingshot, branch, 2, rock, 1);
            var catalogue = new[] { hand, axe, logs, branch, apple, rawFish, cookedFish, bbq, table, tent, slingshot, rock, walkie, letter, back, coins }.Concat(more).Concat(looked).Concat(HomeEditorCards()).ToArray();

            var systems = Object.FindAnyObjectByType<systemManager>(FindObjectsInactive.Include);
            var actionMaps = Object.FindAnyObjectByType<ActionMapManager>(FindObjectsInactive.Include);
            var tools = Object.FindAnyObjectByType<ToolSystem>(FindObjectsInactive.Include);
            var notifications = Object.FindAnyObjectByType<NotificationManager>(FindObjectsInactive.Include);
            var hud = Object.FindAnyObjectByType<HUDLogic>(FindObjectsInactive.Include);
            var hunger = Object.FindAnyObjectByType<HungerMeter>(FindObjectsInactive.Include);
            var movement = Player.GetComponent<playerMovement>();
            Transform hudRoot = HudCanvas.transform;
            // The world part's cards: its loot and the farm's seeds and crops.
            catalogue = catalogue.Concat(WorldCards()).ToArray();
            // The grill's and the rod's recipes: the BBQ pit of three logs, the rod of four bamboo.
            Recipe(bbq, logs, 3);
            Recipe(Tool(35), catalogue.Single(c => c.idNumber == 10), 4);

            // The hand: its fan of cards slides up from below; the held card sits in its own menu.
            var handRoot = CardsUi("Utility Hand", hudRoot);
            var handParent = (RectTransform)CardsUi("Hand Cards", handRoot.transform).transform;
            var heldMenu = systems.heldCardMenu;
            var heldCard = (RectTransform)CardsUi("Held Card", heldMenu).transform;
            var heldBack = CardsUi("Card Back", heldCard).AddComponent<Image>();
            var heldImage = CardsUi("Card Art", heldCard).AddComponent<Image>();
            var heldName = CardsUi("Card Name", heldCard).AddComponent<TextMeshProUGUI>();
            var heldBubble = CardsUi("Quantity Bubble", heldCard);
            var heldQuantity = CardsUi("Card Quantity", heldBubble.transform).AddComponent<TextMeshProUGUI>();
            var inventoryLabel = CardsUi("Inventory Label", handRoot.transform);
            inventoryLabel.AddComponent<TextMeshProUGUI>().text = "INVENTORY";

            var testingHand = handRoot.AddComponent<TestingHand>();
            testingHand.handParent = handParent;
            testingHand.inventoryLabel = inventoryLabel;
            testingHand.inventoryLabelAnimator = testingHand.InventoryLabelAnim = inventoryLabel.AddComponent<Animator>();
            Set(testingHand, "heldCardRect", heldCard);
            Set(testingHand, "handWorldAnchor", MainCamera.transform);
            var curved = handRoot.AddComponent<CurvedHand>();

            // The card system: the catalogue, hand logic, actions, upgrades and the slingshot.
            var cardSystem = new GameObject("Card System");
            var manager = cardSystem.AddComponent<CardManager>();
            var handLogic = cardSystem.AddComponent<CardHandsLogic>();
            var handAnimation = cardSystem.AddComponent<CardHandsAnimationLogic>();
            var actions = cardSystem.AddComponent<cardActionsLogic>();
            // The first use of each tool opens its short tutorial story.
            foreach (var (field, story) in new[] { ("tutorialAxeInk", "Axe"), ("tutorialPickAxeInk", "PickAxe"), ("tutorialShovelInk", "Shovel"),
                ("tutorialFishingRodlInk", "FishingRod"), ("tutorialNetInk", "Net"), ("tutorialBBQInk", "BBQ"), ("tutorialCraftTableInk", "CraftTable"),
                ("tutorialSeedInk", "Seed"), ("tutorialCameraInk", "Camera"), ("tutorialFieldGuideInk", "FieldGuide"), ("tutorialMapInk", "Map") })
                Set(actions, field, Resources.Load<TextAsset>("Story/Tutorials/" + story));
            var upgrades = cardSystem.AddComponent<CardUpgradeLogic>();
            var images = cardSystem.AddComponent<cardUpgradeImageManager>();
            var sling = cardSystem.AddComponent<VelocityThrowCardLogic>();
            cardSystem.AddComponent<Testing>();
            cardSystem.AddComponent<CardenGrassGroundColors>();

            manager.cardIDs = catalogue;
            manager.CardHandsLogicScript = handLogic; manager.cardActionsLogicScript = actions;
            manager.CardUpgradeLogicScript = upgrades; manager.CardHandsAnimationLogicScript = handAnimation;
            manager.spawnPoint = handParent; manager.maxHandSize = 30;
            systems.CardManagerScript = manager; systems.CardHandsLogicScript = handLogic; systems.CardHandsAnimationLogicScript = handAnimation;

            handLogic.CardHandsAnimationLogicScript = handAnimation; handLogic.cardActionsLogicScript = actions;
            handLogic.cardManagerScript = manager; handLogic.toolSystemScript = tools; handLogic.actionMapManagerScript = actionMaps;
            handLogic.cardUpgradeImageManagerScript = images; handLogic.utilityHandParent = handRoot;
            handLogic.parentHandMove = handParent;
            Set(handLogic, "handParent", handParent);
            Set(handLogic, "CurvedHandScript", curved);

            handAnimation.ActionMapManagerScript = actionMaps; handAnimation.CardHandsLogicScript = handLogic;
            handAnimation.SystemManagerScript = systems; handAnimation.ToolSystemScript = tools;
            handAnimation.UtilityRectTransform = handParent; handAnimation.HeldCardMenuRectTransform = heldMenu;

            actions.CardManagerScript = manager; actions.CardHandsAnimationLogicScript = handAnimation;
            actions.CardHandsLogicScript = handLogic; actions.CardUpgradeLogicScript = upgrades;
            actions.systemManagerScript = systems; actions.ToolSystemScript = tools; actions.ActionMapManagerScript = actionMaps;
            actions.NotificationManagerScript = notifications; actions.HungerMeterScript = hunger; actions.HUDLogicScript = hud;
            actions.playerMovementScript = movement; actions.Player = Player;
            actions.HandCardID = hand; actions.rockCardID = rock; actions.CardID = hand;
            actions.targetImage = heldImage; actions.targetImageBack = heldBack; actions.HeldCardName = heldName; actions.HeldCardQuantity = heldQuantity;
            actions.heldCardNameLabel = heldName; actions.heldCardQuantityLabel = heldQuantity; actions.heldCardMenu = heldMenu; actions.quantityHeldCardBubble = heldBubble;
            var spawn = new GameObject("Station Spawn Point").transform;
            spawn.SetParent(Player.transform, false); spawn.localPosition = new Vector3(0f, 0f, 2f);
            actions.PlayerSpawnPoint = spawn; actions.SpawnPoint = spawn;
            // Held tools (the slingshot, nature's rod) hang from a point in front of the camera.
            var toolHold = new GameObject("Tool Hold Point");
            toolHold.transform.SetParent(MainCamera.transform, false); toolHold.transform.localPosition = new Vector3(.3f, -.3f, .8f);
            actions.HoldPointNonInteraction = toolHold.transform;
            actions.SlingShotSpawn = actions.FishingRodSpawn = toolHold;
            actions.SlingShot = Host.Prefab("Slingshot", go => go.AddComponent<Animator>());
            actions.fishIngredientPrefab = Ingredient("Fish Ingredient", rawFish, cookedFish);
            // The tent: a camp like the beach one, its tent (the sleep spot, with a blank mesh that
            // placement measures) under the animation layer.
            actions.tentPrefab = Host.Prefab("Tent", go =>
            {
                var tent = Camp(go);
                tent.transform.SetParent(CardsChild("AnimLayer", go.transform).transform, false);
                StationModel("Model", tent.transform, new Vector3(2f, 2f, 2f));
            });
            // The portable craft table: its outline (child 0), the table model, and the camera that
            // the crafting view moves to (child 3).
            actions.craftingTable = Host.Prefab("Portable Craft Table", go =>
            {
                go.tag = "CraftTable";
                StationBody(go, new Vector3(1.2f, 1f, .8f));
                CardsChild("Outline", go.transform).SetActive(false);
                StationModel("Table", CardsChild("CraftTable", CardsChild("AnimLayer", go.transform).transform).transform, new Vector3(1.2f, 1f, .8f));
                CardsChild("Crafted Item Point", go.transform);
                StationCamera(go.transform);
            });
            // The dot in the middle of the screen shows where the player aims.
            actions.cursorHUDPoint = CardsUi("Cursor Point", hudRoot);
            actions.cursorHUDPoint.AddComponent<Image>();

            upgrades.CardHandsLogicScript = handLogic; upgrades.cardIDList = new List<CardID>(catalogue);
            upgrades.cardParent = handParent; upgrades.axeScriptable = axe; upgrades.currentCardData = axe;
            images.CardHandsAnimationLogicScript = handAnimation; images.cardIDs = catalogue;
            sling.cardActionsLogicScript = actions; sling.CardHandsAnimationLogicScript = handAnimation;
            sling.SpawnPoint = toolHold.transform; sling.projectileParent = cardSystem.transform;
            // The rock's collider is a trigger: slingRockDestroy ends its flight at the first collider it
            // enters (a tree, a pot, a target).
            sling.RockPrefab = Host.Prefab("Sling Rock", go => { go.AddComponent<SphereCollider>().isTrigger = true; go.AddComponent<Rigidbody>(); });

            // The crafting table: its recipe browser reads the catalogue's recipes.
            var craftRoot = CardsUi("Craft Table HUD", hudRoot);
            var validator = craftRoot.AddComponent<recipeValidator>();
            var crafting = craftRoot.AddComponent<craftingTable>();
            // The panel that the table's interaction shows and hides.
            var craftPanel = CardsUi("Crafting Panel", craftRoot.transform);
            craftPanel.SetActive(false);
            tools.craftingTableHUD = craftPanel;
            crafting.validatorScript = validator; crafting.HUDLogicScript = hud; crafting.ToolSystemScript = tools;
            crafting.ActionMapManagerScript = actionMaps; crafting.playerMovementScript = movement; crafting.NotificationManagerScript = notifications;
            crafting.allRecipes = new List<RecipeScriptable> { axeRecipe };
            // Four ingredient slots and the result: card art with a count badge and a name.
            for (int i = 1; i <= 5; i++)
            {
                var slot = CardsUi(i < 5 ? "Slot " + i : "Result", craftPanel.transform);
                var art = CardsUi("Art", slot.transform).AddComponent<Image>();
                var count = CardsUi("Count", CardsUi("Badge", slot.transform).AddComponent<Image>().transform).AddComponent<TextMeshProUGUI>();
                var title = CardsUi("Name", slot.transform).AddComponent<TextMeshProUGUI>();
                if (i == 5) { crafting.craftResultSlot = art; crafting.ResultCount = count; crafting.ResultName = title; continue; }
                Set(crafting, "slot" + i, art); Set(crafting, "Slot" + i + "Count", count); Set(crafting, "Slot" + i + "Name", title);
            }
            crafting.sleeveCard = CardsUi("Sleeve Card", craftPanel.transform).AddComponent<Image>();
            crafting.totalRecipesCountLabel = CardsUi("Count", CardsUi("Recipe Count", craftPanel.transform).transform).AddComponent<TextMeshProUGUI>();
            crafting.ingredientLabelParent = CardsUi("Ingredients", craftPanel.transform).transform;
            crafting.ingredientLabelPrefab = Host.Prefab("Ingredient Label", go => { go.AddComponent<RectTransform>(); go.AddComponent<TextMeshProUGUI>(); });
            crafting.ingredientSpacerPrefab = Host.Prefab("Ingredient Spacer", go => go.AddComponent<RectTransform>());
            crafting.craftAnimSlots = new Image[0];

            // What world built reads the card system; card 32 places a portable grill that cooks.
            tools.cardActionsLogicScript = actions; tools.CardHandsAnimationLogicScript = handAnimation;
            tools.CardManagerScript = manager; tools.craftingTableScript = crafting; tools.VelocityThrowCardLogicScript = sling;
            if (tools.BBQPrefabSpawn == null) tools.BBQPrefabSpawn = Grill();
            movement.CardHandsAnimationLogicScript = handAnimation;
            var nav = Object.FindAnyObjectByType<defaultMapNav>(FindObjectsInactive.Include);
            nav.cardActionsLogicScript = actions; nav.VelocityThrowCardLogicScript = sling; nav.CardUpgradeLogicScript = upgrades; nav.craftingTableScript = crafting;
            hud.craftingHUD = craftRoot; hud.craftTableHUDAnimator = craftRoot.AddComponent<Animator>(); hud.HeldCard = heldMenu.gameObject;

            // Widgets (field guide, camera, map keys) with the anvil repair, and trash pickup.
            var widgets = new GameObject("Widgets").AddComponent<WidgetLogic>();
            widgets.HUDLogicScript = hud;
            widgets.spawnPoint = spawn; widgets.anvilToolSpawnPoint = spawn; widgets.anvilHealthSpawnPoint = spawn;
            var trash = new GameObject("Trash Collecting").AddComponent<trashCollecting>();
            trash.holdPoint = toolHold.transform;
            trash.transform.SetParent(Player.transform, false);
            trash.confettiPoof = new GameObject("Confetti Poof");
            trash.confettiPoof.transform.SetParent(trash.transform, false); trash.confettiPoof.SetActive(false);
            // A bin near the start takes thrown trash (and the suitcase tutorial's discards) with a
            // poof; a piece of litter lies by the path.
            var bin = new GameObject("Trash Can") { tag = "TrashCan" };
            bin.transform.position = new Vector3(4f, 0.5f, -2f);
            bin.AddComponent<BoxCollider>().isTrigger = true;
            Set(bin.AddComponent<TrashCanCollect>(), "poofPrefab", Host.Prefab("Trash Poof"));
            var litter = new GameObject("Litter") { tag = "TrashItem" };
            litter.transform.position = new Vector3(-3f, 0.5f, -3f);
            litter.AddComponent<BoxCollider>().size = new Vector3(.3f, .3f, .3f);
            litter.AddComponent<Rigidbody>();
            litter.AddComponent<TrashableItem>().trashCollectingScript = trash;

            // World's garden plot shows its growth and water bars and a water status icon; the
            // gardening widget reads the same bars.
            var plotLock = worldGardenRow.AddComponent<FarmPlotLockHandler>();
            plotLock.parentSlider = CardsUi("Plot Progress", plotLock.transform);
            plotLock.parentSlider.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            plotLock.growthSlider = CardsUi("Growth", plotLock.parentSlider.transform).AddComponent<Slider>();
            plotLock.waterSlider = CardsUi("Water", plotLock.parentSlider.transform).AddComponent<Slider>();
            plotLock.waterStatusIcon = CardsUi("Water Status", plotLock.parentSlider.transform).AddComponent<Image>();
            Sprite Icon() => Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), new Vector2(.5f, .5f));
            plotLock.iconSeedNotFull = Icon(); plotLock.iconLowWater = Icon(); plotLock.iconHighWater = Icon();
            plotLock.iconDead = Icon(); plotLock.iconHarvestDying = Icon(); plotLock.iconHarvestReady = Icon();
            hud.FarmPlotLockHandlerScript = plotLock;

            // Storage: the chest editor card places a box of three shelves; the boat's editor card
            // stock shows its cards in the same boxes.
            var chest = Card(101, "Storage Chest", CardID.CardType.Editor);
            chest.editorGroup = CardID.EditorGroup.Storage;
            chest.itemSupport = CardID.ItemSupport.CannotSupportItems;
            chest.ConfigureEditorPlacement(CardID.EditorEnvironment.Any, CardID.EditorSurface.FloorOrGround | CardID.EditorSurface.Shelf, CardID.EditorStacking.Stackable);
            chest.editorPrefab = StorageBox("Storage Chest", chest);
            manager.cardIDs = manager.cardIDs.Append(chest).ToArray();
            // The suitcase's keepsakes, its editor rewards: small decorations for a desk, a shelf
            // or the ground, indoors or out.
            foreach (var (id, name) in new[] { (105, "Game System"), (107, "Glasses"), (112, "Book"), (SuitcaseEditorRewards.CameraCardId, "Camera") })
                manager.cardIDs = manager.cardIDs.Append(Keepsake(id, name)).ToArray();
            Assets.Register(BoatEditorCardStock.ResourcePath, () => StorageBox("Boat Editor Card Box", null));

            InputDriver.Wire(PlayerInput, "UtilityHandMap", handLogic);
            InputDriver.Wire(PlayerInput, "UtilityHandMap/Back", handLogic.OnBackward);
            InputDriver.Wire(PlayerInput, "UtilityHandMap/Exit", nav.OnExit);
            InputDriver.Wire(PlayerInput, "DefaultMap", widgets);
            InputDriver.Wire(PlayerInput, "UseToolMap", widgets);
            InputDriver.Wire(PlayerInput, "CraftMap/Select", crafting.craftConfirm);
            InputDriver.Wire(PlayerInput, "CraftMap/Forward", crafting.NavigateForward);
            InputDriver.Wire(PlayerInput, "CraftMap/Backward", crafting.NavigateBackward);
            InputDriver.Wire(PlayerInput, "DefaultMap/Interact", trash.OnPickup);
        }

        /// A card asset with its hand view: a card-sized rect with the card's info and an outlined art child.
        static CardID Card(int id, string name, CardID.CardType type, ToolSystem.ToolType tool = ToolSystem.ToolType.None)
        {
            var card = ScriptableObject.CreateInstance<CardID>();
            card.name = card.cardName = name; card.idNumber = id; card.toolType = tool;
            card.cardTypes = new List<CardID.CardType> { type, CardID.CardType.Demo };
            card.isStackable = tool == ToolSystem.ToolType.None;
            card.cardNormal = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), new Vector2(.5f, .5f));
            card.cardPrefab = Host.Prefab(name + " Card", go =>
            {
                go.AddComponent<RectTransform>().sizeDelta = new Vector2(180, 260);
                go.AddComponent<cardInfo>().cardID = card;
                var art = CardsUi("Art", go.transform);
                art.AddComponent<Image>().sprite = card.cardNormal;
                art.AddComponent<Outline>().enabled = false;
                CardsUi("NameTag", go.transform).AddComponent<TextMeshProUGUI>().text = name;
            });
            return card;
        }

        /// A card's recipe from its ingredients (one or two) and their amounts, set on the card.
        static RecipeScriptable Recipe(CardID result, CardID first, int firstAmount, CardID second = null, int secondAmount = 0)
        {
            var recipe = ScriptableObject.CreateInstance<RecipeScriptable>();
            recipe.name = result.cardName + " Recipe"; recipe.result = result;
            recipe.ingredients = new[]
            {
                new RecipeScriptable.Ingredient { card = first, requiredQuantity = firstAmount },
                new RecipeScriptable.Ingredient { card = second, requiredQuantity = secondAmount },
            }.Where(ingredient => ingredient.card != null).ToArray();
            result.recipe = recipe; result.isCraftable = true;
            return recipe;
        }

        /// A grill ingredient prefab: the raw card it costs and the cooked card it gives.
        static GameObject Ingredient(string name, CardID raw, CardID cooked) => Host.Prefab(name, go =>
        {
            var cookable = go.AddComponent<CookableIngredient>();
            cookable.RawCard = raw; cookable.CookedCard = cooked;
        });

        /// The portable grill: its cook and flip timers (child 0), its model, three ingredient slots
        /// on the grate and the camera that cooking moves to (child 3).
        static GameObject Grill() => Host.Prefab("Portable BBQ", go =>
        {
            go.tag = "BBQFire";
            StationBody(go, new Vector3(1f, 1f, .6f));
            var slider = go.AddComponent<BBQSlider>();
            slider.BBQAnimator = go.AddComponent<Animator>();
            slider.BBQTimer = CardsUi("BBQ Timer", go.transform);
            slider.mainSlider = CardsUi("Cook", slider.BBQTimer.transform).AddComponent<Slider>();
            slider.FlipSlider = CardsUi("Flip", slider.BBQTimer.transform).AddComponent<Slider>();
            StationModel("Grill", go.transform, new Vector3(1f, 1f, .6f));
            var grate = CardsChild("Grate", go.transform);
            StationCamera(go.transform);
            var cooking = go.AddComponent<CookingManager>();
            cooking.stationTag = "BBQFire";
            cooking.spawnPoints = new Transform[3];
            for (int i = 0; i < 3; i++)
            {
                cooking.spawnPoints[i] = CardsChild("Slot " + (i + 1), grate.transform).transform;
                cooking.spawnPoints[i].localPosition = new Vector3((i - 1) * .3f, 1f, 0f);
            }
        });

        /// A card storage box: its body (the storage volume) and the lid hinged at its back; a placed
        /// object of the editor when it comes from an editor card.
        static GameObject StorageBox(string name, CardID editorCard) => Host.Prefab(name, go =>
        {
            var size = new Vector3(.9f, .5f, .6f);
            StationBody(go, size);
            var body = CardsChild("Body", go.transform);
            body.transform.localPosition = Vector3.up * size.y / 2;
            var bodyRenderer = body.AddComponent<MeshRenderer>();
            bodyRenderer.localBounds = new Bounds(Vector3.zero, size);
            var lid = CardsChild("Lid", go.transform);
            lid.transform.localPosition = new Vector3(0f, size.y, size.z / 2);
            lid.AddComponent<MeshRenderer>().localBounds = new Bounds(new Vector3(0f, .02f, -size.z / 2), new Vector3(size.x, .04f, size.z));
            var hinge = go.AddComponent<CardStorageLid>();
            hinge.body = bodyRenderer; hinge.lid = lid.transform;
            var box = go.AddComponent<CardStorageBox>();
            box.sectionCount = 3; box.saveKey = "";
            if (editorCard != null) go.AddComponent<PlacedObject>().cardID = editorCard;
        });

        /// A suitcase keepsake's editor card and its placed prop: a small box with its outline and a
        /// proximity shell, clear of the ground, that turns red while it overlaps furniture.
        static CardID Keepsake(int id, string name)
        {
            var card = Card(id, name, CardID.CardType.Editor);
            card.editorGroup = CardID.EditorGroup.DeskDecorations;
            card.itemSupport = CardID.ItemSupport.CannotSupportItems;
            card.ConfigureEditorPlacement(CardID.EditorEnvironment.Any,
                CardID.EditorSurface.FloorOrGround | CardID.EditorSurface.Desk | CardID.EditorSurface.Shelf, CardID.EditorStacking.Stackable);
            var size = new Vector3(.4f, .2f, .3f);
            card.editorPrefab = Host.Prefab(name.Replace(" ", ""), go =>
            {
                StationBody(go, size);
                go.AddComponent<PlacedObject>();
                var model = CardsChild("Model", go.transform);
                model.transform.localPosition = Vector3.up * size.y / 2; model.transform.localScale = size;
                model.AddComponent<MeshRenderer>().localBounds = new Bounds(Vector3.zero, Vector3.one);
                CardsChild("Outline", go.transform).SetActive(false);
                var shell = CardsChild("Proximity", go.transform);
                shell.transform.localPosition = Vector3.up * (size.y / 2 + .02f);
                var shellSize = new Vector3(size.x * 1.1f, size.y * .8f, size.z * 1.1f);
                var shellRenderer = shell.AddComponent<MeshRenderer>();
                shellRenderer.localBounds = new Bounds(Vector3.zero, shellSize);
                shellRenderer.sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
                var shellBox = shell.AddComponent<BoxCollider>();
                shellBox.size = shellSize; shellBox.isTrigger = true;
                shell.AddComponent<PlacementProximity>().placementBlockLayers = 1;
            });
            return card;
        }

        /// A station's solid box, standing on its base.
        static void StationBody(GameObject go, Vector3 size)
        {
            var box = go.AddComponent<BoxCollider>();
            box.size = size; box.center = Vector3.up * size.y / 2;
        }

        /// A station's model: a blank mesh of its size, which placement measures.
        static void StationModel(string name, Transform parent, Vector3 size)
        {
            var model = CardsChild(name, parent);
            model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(Vector3.up * size.y / 2, size) };
            model.AddComponent<MeshRenderer>();
        }

        /// A station's close-up camera, off until used, with the hold point below it.
        static void StationCamera(Transform station)
        {
            var camera = CardsChild("Station Camera", station);
            camera.transform.localPosition = new Vector3(0f, 1.8f, -1.2f);
            camera.transform.localRotation = Quaternion.Euler(45f, 0f, 0f);
            camera.AddComponent<CinemachineCamera>();
            CardsChild("Hold Point", camera.transform).transform.localPosition = Vector3.forward;
            camera.SetActive(false);
        }

        static GameObject CardsChild(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go;
        }

        static GameObject CardsUi(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }
    }
}
