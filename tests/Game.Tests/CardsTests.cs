using System.Linq;
using System.Reflection;
using GameStart;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityStandIn;
using Xunit;

// The cards part, played from the start with typed input: the hand, eating, crafting, cooking,
// storage, loot and litter; then the rules they rest on.
public class CardsTests
{
    static CardID Card(int id) => CardManager.Instance.GetCardById(id);

    static int[] HandIds(TestingHand hand) =>
        hand.cards.Where(c => c != null).Select(c => c.GetComponentInChildren<cardInfo>(true).cardID.idNumber).ToArray();

    static void Type(string line) => Assert.True(Program.Command(line));

    /// A game saved past the tutorial (every first-use lesson learned) that holds the given cards,
    /// under the game's own keys; more keys may be written before Continue.
    static void Saved(params (int id, int quantity)[] cards)
    {
        TestWorld.Boot(Scenes.StartMenu);
        // The groups are one shared object kept for the whole process; each test starts from its own save.
        typeof(CardHandGroups).GetField("data", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(CardHandGroups.Shared, null);
        CardenSave.SetInt(NewGameLetterCinematic.CompletedKey, 1);
        CardenSave.SetInt(TutorialResumeProgress.PhaseKey, 2);
        CardenSave.SetInt("Tutorial.Explanations.v1", 8191);
        StandAt(0f, -5f);
        CardenSave.SetString(InventoryProgress.SaveKey, JsonUtility.ToJson(new InventoryProgress.Snapshot
        {
            cards = cards.Select(c => new InventoryProgress.Entry { id = c.id, quantity = c.quantity, acquired = true }).ToList()
        }));
    }

    /// The player saved standing on the island at x, z, facing yaw degrees east of north.
    static void StandAt(float x, float z, float yaw = 0f) => CardenSave.SetString(PlayerLocationProgress.SaveKey, JsonUtility.ToJson(
        new PlayerLocationProgress.State { version = 1, scene = "Assets/Scenes/Main.unity", position = new Vector3(x, 1.05f, z), rotation = new Vector3(0f, yaw, 0f) }));

    static void Continue()
    {
        SceneManager.LoadScene(Scenes.StartMenu);
        Host.Run(2);
        Type("click Continue");
        Type("wait 300");
    }

    static void OpenHand()
    {
        Type("press <Keyboard>/tab");
        Type("wait 60");
    }

    /// Steps through the open hand to the card.
    static TestingHand StepTo(int id)
    {
        var hand = TestingHand.Instance;
        for (int i = 0; i < 12 && hand.CurrentSelectedCard?.idNumber != id; i++) { Type("press <Keyboard>/period"); Type("wait 10"); }
        Assert.Equal(id, hand.CurrentSelectedCard.idNumber);
        return hand;
    }

    static void Choose(int id)
    {
        StepTo(id);
        Type("press <Keyboard>/enter");
        Type("wait 60");
    }

    [Fact]
    public void TheHandOpensWithTheOwnedCardsAndForwardMovesTheSelection()
    {
        Saved((2, 3), (11, 2));
        Continue();
        Type("press <Keyboard>/tab");
        Type("wait 60");
        var hand = TestingHand.Instance;
        Assert.Equal(TestingHand.HandState.InventoryOpen, hand.CurrentState);
        Assert.Contains(2, HandIds(hand));
        Assert.Contains(11, HandIds(hand));
        Assert.DoesNotContain(46, HandIds(hand));
        // Nothing is selected until the first step forward.
        Assert.Equal(-1, hand.cards.IndexOf(hand.selectedCard));
        Type("press <Keyboard>/period");
        Type("wait 2");
        Type("press <Keyboard>/period");
        Type("wait 2");
        Assert.Equal(1, hand.cards.IndexOf(hand.selectedCard));
    }

    [Fact]
    public void HoldingSelectStartsAGroupAndSelectingTheOtherCardSavesItInOneSlot()
    {
        Saved((2, 3), (1, 2));
        Continue();
        OpenHand();
        var hand = StepTo(2);
        Type("hold <Gamepad>/buttonSouth");
        Type("wait 30");
        Type("release <Gamepad>/buttonSouth");
        Type("wait 2");
        Assert.True(CardHandGroups.Shared.IsGrouping);
        Type("press <Keyboard>/period");
        Type("wait 2");
        Assert.Equal(1, hand.CurrentSelectedCard.idNumber);
        Type("press <Gamepad>/buttonSouth");
        Type("wait 2");
        Assert.True(CardHandGroups.Shared.IsGrouping);
        // Holding select again finishes the group.
        Type("hold <Gamepad>/buttonSouth");
        Type("wait 30");
        Type("release <Gamepad>/buttonSouth");
        Type("wait 2");
        Assert.False(CardHandGroups.Shared.IsGrouping);
        Assert.Contains("\"ids\":[2,1]", CardenSave.GetString("CardHandGroups.v1", ""));
        CardHandGroups.Shared.Layout(hand.cards, out int[] slots, out _, out _);
        Assert.Equal(slots[HandIds(hand).ToList().IndexOf(2)], slots[HandIds(hand).ToList().IndexOf(1)]);
    }

    [Fact]
    public void GroupToggleUnmarksWholeUnitsCancelsWhenEmptyAndFinishesWhenEveryCardIsMarked()
    {
        Saved((2, 3), (1, 2), (11, 1));
        Continue();
        OpenHand();
        var hand = StepTo(2);
        var groups = CardHandGroups.Shared;
        groups.Begin(Card(2), hand.cards);
        groups.Toggle(Card(2));
        Assert.False(groups.IsGrouping);
        Assert.Equal("", CardenSave.GetString("CardHandGroups.v1", ""));

        groups.Begin(Card(2), hand.cards);
        groups.Toggle(Card(1));
        Assert.True(groups.IsGrouping);
        // Marking the last eligible card finishes the group.
        foreach (int id in HandIds(hand).Where(id => id != 2 && id != 1 && Card(id).quantity > 0)) groups.Toggle(Card(id));
        Assert.False(groups.IsGrouping);
        Assert.True(groups.Expand(Card(1)));
        Assert.True(groups.InExpandedGroup(hand.cards[HandIds(hand).ToList().IndexOf(11)]));
    }

    [Fact]
    public void ChoosingAnAppleEatsOneUnlessTheHungerMeterIsFull()
    {
        Saved((11, 2));
        CardenSave.SetFloat(HungerMeter.HungerKey, 10f);
        Continue();
        OpenHand();
        Choose(11);
        Assert.Equal(1, Card(11).quantity);
        Assert.True(HungerMeter.Instance.currentHunger > 10f);

        Saved((11, 2));
        CardenSave.SetFloat(HungerMeter.HungerKey, 100f);
        Continue();
        OpenHand();
        Choose(11);
        Assert.Equal(2, Card(11).quantity);
    }

    [Fact]
    public void TheThirdWidgetKeyOpensTheMapOnceTheSuitcaseIsUnpacked()
    {
        Saved();
        CardenSave.SetInt("Tutorial.SuitcaseStep.v1", 3);
        Continue();
        Type("press <Keyboard>/3");
        Type("wait 2");
        Assert.False(systemManager.Instance.mapOpen);

        Saved();
        Continue();
        Type("press <Keyboard>/3");
        Type("wait 2");
        Assert.True(systemManager.Instance.mapOpen);
    }


    /// Places the station card in hand in front of the player, looks down at it and uses it.
    static void PlaceAndUse(int station)
    {
        OpenHand();
        Choose(station);
        Type("press <Mouse>/leftButton");
        Type("wait 120");
        Type("move <Mouse>/delta 0 -30");
        Type("wait 10");
        Type("press <Mouse>/leftButton");
        Type("wait 120");
    }

    [Fact]
    public void ACraftTableMakesAnAxeFromLogsAndABranchAndRefusesASecondWithoutEnough()
    {
        Saved((34, 1), (2, 3), (1, 1));
        Continue();
        PlaceAndUse(34);
        Assert.True(ToolSystem.Instance.craftingTableHUD.activeSelf);
        // Tools, the axe's recipe, then craft.
        for (int i = 0; i < 6 && craftingTable.Instance.BrowserLevel != craftingTable.CraftBrowserLevel.Ingredients; i++) { Type("press <Keyboard>/enter"); Type("wait 60"); }
        Type("press <Keyboard>/enter");
        Type("wait 60");
        Assert.Equal(1, Card(46).quantity);
        Assert.Equal(1, Card(2).quantity);
        Assert.Equal(0, Card(1).quantity);
        Type("press <Keyboard>/enter");
        Type("wait 60");
        Assert.Equal(1, Card(46).quantity);
        Assert.Equal(1, Card(2).quantity);
    }

    [Fact]
    public void ACraftTableMakesANetFromLogsAndABranchWhichCatchesABug()
    {
        // At the meadow's edge, facing west into it, on a clear day.
        Saved((34, 1), (2, 2), (1, 1));
        StandAt(-30f, 0f, 270f);
        CardenSave.SetString("WorldCycle.v1", "{\"version\":1,\"day\":1,\"daytime\":true,\"elapsed\":10,\"dayDuration\":600,\"weather\":0}");
        Continue();
        PlaceAndUse(34);
        // Tools, the axe's recipe, on along the recipes to the net's, then craft.
        for (int i = 0; i < 6 && craftingTable.Instance.BrowserLevel != craftingTable.CraftBrowserLevel.Ingredients; i++) { Type("press <Keyboard>/enter"); Type("wait 60"); }
        for (int i = 0; i < 10 && craftingTable.Instance.CurrentRecipe.result.idNumber != 88; i++) { Type("press <Keyboard>/rightArrow"); Type("wait 50"); }
        Type("press <Keyboard>/enter");
        Type("wait 60");
        Assert.Equal(1, Card(88).quantity);
        Assert.Equal(0, Card(2).quantity);
        Assert.Equal(0, Card(1).quantity);
        // A second is refused: back at the recipes, the net's again, craft.
        foreach (string key in new[] { "enter", "enter" }) { Type("press <Keyboard>/" + key); Type("wait 60"); }
        Assert.Equal(1, Card(88).quantity);
        Type("press <Keyboard>/escape");
        Type("wait 60");
        NatureTests.PlayCard(88);
        Assert.Equal(ToolSystem.ToolType.Net, ToolSystem.Instance.currentTool);
        int Caught() => FieldGuideProgress.BugCatchCount(1) + FieldGuideProgress.BugCatchCount(2) + FieldGuideProgress.BugCatchCount(3);
        NatureTests.SwingAtBugs(() => Caught() >= 1);
        Assert.Equal(1, Caught());
    }

    /// Places a grill, puts a raw fish on it from the grill's hand and starts cooking with Back.
    static CookableIngredient FishOnTheGrill(bool saved = true)
    {
        if (saved) { Saved((32, 1), (36, 1)); Continue(); }
        PlaceAndUse(32);
        Choose(36);
        Assert.Equal(0, Card(36).quantity);
        Choose(24);
        var grill = Object.FindAnyObjectByType<CookingManager>();
        Assert.True(grill.IsCooking);
        return grill.GetActiveIngredients().Single();
    }

    [Fact]
    public void AFishFlippedInItsWindowCooksAndIsCollectedAsCookedFish()
    {
        // The grill is crafted at the table from three logs (Placeables, its recipe,
        // craft); the table left, a few steps aside it is placed and used.
        Saved((34, 1), (2, 3), (36, 1));
        Continue();
        PlaceAndUse(34);
        for (int i = 0; i < 6 && craftingTable.Instance.SelectedCategory != craftingTable.CraftCategory.Placeables; i++) { Type("press <Keyboard>/d"); Type("wait 30"); }
        foreach (string key in new[] { "enter", "enter", "enter" }) { Type("press <Keyboard>/" + key); Type("wait 60"); }
        Assert.Equal(1, Card(32).quantity);
        Assert.Equal(0, Card(2).quantity);
        Type("press <Keyboard>/escape");
        Type("wait 60");
        Type("move <Mouse>/delta 0 30");
        Type("hold <Keyboard>/a");
        Type("wait 40");
        Type("release <Keyboard>/a");
        Type("wait 30");
        var fish = FishOnTheGrill(saved: false);
        for (int i = 0; i < 60 && !fish.flipWindowOpen; i++) Type("wait 10");
        Type("press <Mouse>/leftButton");
        Type("wait 2");
        Assert.Equal(CookableIngredient.IngredientState.Cooked, fish.state);
        Type("wait 1000");
        Assert.Equal(1, Card(77).quantity);
    }

    [Fact]
    public void AnUnflippedFishBurnsAndAFlipOutsideTheWindowDoesNothing()
    {
        var fish = FishOnTheGrill();
        Type("press <Mouse>/leftButton");
        Type("wait 2");
        Assert.Equal(CookableIngredient.IngredientState.Raw, fish.state);
        Type("wait 1300");
        Assert.Equal(CookableIngredient.IngredientState.Burnt, fish.state);
        Assert.Equal(0, Card(77).quantity);
    }

    [Fact]
    public void ATentPlacedFromTheHandAtDuskIsSleptInUntilTheNextDay()
    {
        Saved((47, 1));
        CardenSave.SetString("WorldCycle.v1", "{\"version\":1,\"day\":1,\"daytime\":false,\"elapsed\":1150,\"dayDuration\":1200,\"nightBlend\":1}");
        Continue();
        OpenHand();
        Choose(47);
        Type("press <Mouse>/leftButton");
        // The camp's look camera shows the new tent for four seconds; then look down at it and sleep.
        Type("wait 300");
        Type("move <Mouse>/delta 0 -30");
        Type("wait 30");
        Type("press <Mouse>/leftButton");
        Type("wait 600");
        Assert.True(SleepManager.Instance.isSleeping);
        Type("press <Keyboard>/space");
        Type("wait 600");
        Assert.False(SleepManager.Instance.isSleeping);
        Assert.Equal(2, lightingManager.Instance.currentDay);
    }

    // A chest the player placed at camp, opened by the player standing before it, with five logs in the hand.
    static CardStorageBox OpenCampChest()
    {
        Saved((2, 5));
        CardenSave.SetString("EDITOR_SAVE_PlayerBaseEditorZone", "{\"placedObjects\":[{\"cardID\":101,\"position\":{\"x\":-30,\"y\":0,\"z\":0},\"storageKey\":\"Camp.Chest\",\"scale\":{\"x\":1,\"y\":1,\"z\":1}}]}");
        StandAt(-30f, -2f);
        Continue();
        Type("move <Mouse>/delta 0 -30");
        Type("wait 10");
        Type("press <Mouse>/leftButton");
        Type("wait 60");
        return CardStorageBox.Active;
    }

    [Fact]
    public void AChestKeepsDepositedLogsGivesOneBackAndTakesOneOnItsSecondShelf()
    {
        var box = OpenCampChest();
        Assert.Equal("Camp.Chest", box.saveKey);
        // The first shelf, then two logs from the hand (Enter acts on its release).
        Type("press <Keyboard>/enter");
        Type("wait 30");
        StepTo(2);
        Type("press <Keyboard>/enter");
        Type("wait 30");
        Type("press <Keyboard>/rightArrow");
        Type("press <Keyboard>/enter");
        Type("wait 30");
        Assert.Equal(3, Card(2).quantity);
        Assert.Contains("{\"cardId\":2,\"count\":2,\"durability\":0,\"section\":0", CardenSave.GetString("Camp.Chest", ""));
        // The hand is saved with the box: coins are no card of it.
        var saved = JsonUtility.FromJson<InventoryProgress.Snapshot>(CardenSave.GetString(InventoryProgress.SaveKey, ""));
        Assert.Equal(3, saved.cards.Single(e => e.id == 2).quantity);
        Assert.DoesNotContain(saved.cards, e => e.id == CardID.CoinCardId);
        // The stored cards, then one back into the hand.
        Type("press <Keyboard>/tab");
        Type("wait 30");
        Type("press <Mouse>/leftButton");
        Type("wait 30");
        Type("press <Keyboard>/enter");
        Type("wait 30");
        Assert.Equal(4, Card(2).quantity);
        Assert.Equal(1, box.StoredCountInSection(2, 0));
        // Back to the shelves, the second one, and a log onto it.
        Type("press <Gamepad>/buttonEast");
        Type("wait 30");
        Type("press <Keyboard>/downArrow");
        Type("wait 30");
        Type("press <Mouse>/leftButton");
        Type("wait 30");
        Type("press <Mouse>/leftButton");
        Type("wait 30");
        Type("press <Keyboard>/enter");
        Type("wait 30");
        Assert.Equal(1, box.StoredCountInSection(2, 1));
        Assert.Equal(3, Card(2).quantity);
    }

    [Fact]
    public void EscapeAtAChestsQuantitySheetBacksOutOneLayerAPress()
    {
        var box = OpenCampChest();
        // The first shelf, then the sheet that stores the logs.
        Type("press <Keyboard>/enter");
        Type("wait 30");
        StepTo(2);
        Type("press <Keyboard>/enter");
        Type("wait 30");
        Assert.True(box.IsChoosingQuantity);
        // Each Escape closes the sheet, the hand (to the stored cards), the shelf, then the box.
        Type("press <Keyboard>/escape");
        Type("wait 30");
        Assert.False(box.IsChoosingQuantity);
        Assert.False(box.IsHandHidden);
        Type("press <Keyboard>/escape");
        Type("wait 30");
        Assert.True(box.IsHandHidden);
        Assert.False(box.IsSelectingSection);
        Type("press <Keyboard>/escape");
        Type("wait 30");
        Assert.True(box.IsSelectingSection);
        Assert.Same(box, CardStorageBox.Active);
        Type("press <Keyboard>/escape");
        Type("wait 30");
        Assert.Null(CardStorageBox.Active);
        Assert.False(CardenPauseMenu.IsPaused);
    }

    [Fact]
    public void AStorageChestIsBoughtFromTheBoatsFurnitureBoxAndOpenedIntoTheHand()
    {
        // The dock was built; the player stands on the moored boat's deck before the card boxes.
        Saved();
        CardenSave.SetInt("Upgrades.Dock.Level", 2);
        CardenSave.SetInt("CountDollar", 30);
        CardenSave.SetString(PlayerLocationProgress.SaveKey, "{\"version\":1,\"scene\":\"Assets/Scenes/Main.unity\",\"position\":{\"x\":33.6,\"y\":2.1,\"z\":1.3}}");
        Continue();
        for (int i = 0; i < 10 && DialogueManager.Instance.IsDialogueActive; i++) { Type("press <Keyboard>/enter"); Type("wait 30"); }
        // The box of furniture and storage cards is at the right, a little down.
        var box = Object.FindObjectsByType<CardStorageBox>(FindObjectsSortMode.None).Single(b => b.StoredCount(101) > 0);
        TestWorld.AimAt(box.GetComponent<CardStorageLid>().BodyBounds.center);
        // Open it, its first shelf, the chest, into the cart.
        foreach (string key in new[] { "<Mouse>/leftButton", "<Mouse>/leftButton", "<Keyboard>/downArrow", "<Keyboard>/enter" }) { Type("press " + key); Type("wait 60"); }
        Assert.Equal(9, box.StoredCount(101));
        // Back out, then pay the captain a few steps aft: half of the card's 8 coins the first time.
        int coins = coinFXScript.Balance;
        foreach (string key in new[] { "<Keyboard>/escape", "<Gamepad>/buttonEast", "<Gamepad>/buttonEast" }) { Type("press " + key); Type("wait 30"); }
        Type("move <Mouse>/delta 180 0"); Type("hold <Keyboard>/w"); Type("wait 24"); Type("release <Keyboard>/w"); Type("wait 30");
        TestWorld.AimAt(BoatCaptainMovement.Instance.transform.position + Vector3.up * .8f);
        Type("press <Mouse>/leftButton");
        for (int i = 0; i < 10 && DialogueManager.Instance.IsDialogueActive; i++) { Type("press <Keyboard>/enter"); Type("wait 30"); }
        Assert.Equal(coins - 4, coinFXScript.Balance);
        // The chest waits in a pack in the hand until it is opened.
        Assert.Equal(0, Card(101).quantity);
        OpenHand();
        var hand = TestingHand.Instance;
        for (int i = 0; i < 8 && hand.selectedCard?.name != "Purchased Card Pack 1"; i++) { Type("press <Keyboard>/period"); Type("wait 10"); }
        Type("press <Mouse>/leftButton");
        Type("wait 60");
        Type("click Focused Pack");
        Type("wait 120");
        Assert.Equal(1, Card(101).quantity);
    }

    [Fact]
    public void EachCardOfTheCatalogueHasItsOwnId()
    {
        TestWorld.Boot();
        // A second card under one id would split its quantity from the one that lookups find.
        var ids = CardManager.Instance.cardIDs.Select(c => c.idNumber).ToArray();
        Assert.Equal(ids.Distinct().Count(), ids.Length);
        foreach (int id in new[] { 3, 16, 43, 53 }) Assert.NotNull(Card(id));
    }

    [Fact]
    public void TrashThrownIntoTheCanIsCollectedButOtherObjectsAreNot()
    {
        TestWorld.Boot();
        var can = new GameObject("Trash Can") { tag = "TrashCan" };
        can.AddComponent<BoxCollider>().isTrigger = true;
        can.AddComponent<TrashCanCollect>();
        var trash = new GameObject("Can") { tag = "TrashItem" };
        trash.AddComponent<BoxCollider>();
        trash.AddComponent<Rigidbody>();
        var prop = new GameObject("Crate");
        prop.AddComponent<BoxCollider>();
        prop.AddComponent<Rigidbody>();
        Host.Run(5);
        Assert.True(trash == null);
        Assert.True(prop != null);
    }

    [Fact]
    public void ALootedCardPaysItsTableValueInCoins()
    {
        TestWorld.Boot();
        Host.Run(2);
        int before = coinFXScript.Balance;
        CardenLootRewards.AwardCard(Card(2), 2);
        Assert.Equal(before + 6, coinFXScript.Balance);
    }

    [Fact]
    public void TheFirstNightPresetSeedsTheInventoryAndPlayerLocation()
    {
        TestWorld.Boot();
        CardenFirstNightStart.Seed();
        var inventory = JsonUtility.FromJson<InventoryProgress.Snapshot>(CardenSave.GetString("Inventory.v1", ""));
        Assert.Contains(inventory.cards, e => e.id == 46 && e.quantity == 1);
        Assert.Contains("\"scene\":\"Main\"", CardenSave.GetString("PlayerLocation.v1", ""));
        Assert.Equal(1, CardenSave.GetInt("Tutorial.Resume.Phase.v1", 0));
    }

    [Fact]
    public void ACarriedBoxStopsShortOfAWallButLeavesAStartingOverlap()
    {
        TestWorld.Boot();
        // High above the ground, so only the wall is in the way.
        var wall = new GameObject("Wall").AddComponent<BoxCollider>();
        wall.transform.position = new Vector3(0, 100, 5);
        wall.size = new Vector3(10, 10, 1);
        var box = new GameObject("Box").AddComponent<BoxCollider>();
        box.transform.position = new Vector3(0, 100, 0);
        Host.Run(1);
        CardStorageCarryCollision.Move(box, new Vector3(0, 100, 10), Quaternion.identity, null);
        Assert.InRange(box.transform.position.z, 3f, 4f);

        box.transform.position = new Vector3(0, 100, 5);
        CardStorageCarryCollision.Move(box, new Vector3(0, 100, 6), Quaternion.identity, null);
        Assert.Equal(6f, box.transform.position.z);
    }
    [Fact]
    public void LootIsCollectedOnceIntoTheCardAndPaysItsCoins()
    {
        TestWorld.Boot();
        Host.Run(2);
        int coins = coinFXScript.Balance;
        var loot = new GameObject("Log Drop").AddComponent<LootPickup>();
        Assert.True(loot.TryCollectCard(Card(2)));
        Assert.False(loot.TryCollectCard(Card(2)));
        Assert.Equal(1, Card(2).quantity);
        Assert.True(coinFXScript.Balance >= coins + 3);
    }

    [Fact]
    public void LitterCarriedIntoTheBinIsTakenWithAPoof()
    {
        // West of the litter with the rod held (Interact works while it is out): E picks the litter
        // up, and a crouched walk east carries it into the bin.
        Saved();
        CardenSave.SetString(InventoryProgress.SaveKey, "{\"version\":1,\"cards\":[{\"id\":35,\"quantity\":1,\"durability\":3,\"acquired\":true}]}");
        StandAt(-5f, -2f, 90f);
        Continue();
        var litter = GameObject.Find("Litter");
        OpenHand();
        Choose(35);
        TestWorld.AimAt(litter.transform.position);
        Type("press <Keyboard>/e");
        Type("wait 10");
        Assert.True(trashCollecting.Instance.isHoldingTrash);
        TestWorld.AimAt(GameObject.Find("Trash Can").transform.position);
        Type("hold <Keyboard>/c");
        Type("hold <Keyboard>/w");
        Type("wait 160");
        Type("release <Keyboard>/w");
        Type("release <Keyboard>/c");
        Type("wait 30");
        // The bin takes it with a poof, and the cleanup pays its confetti and achievement.
        Assert.True(litter == null);
        Assert.NotNull(GameObject.Find("Trash Poof(Clone)"));
        Assert.Equal(1, CardenSave.GetInt("Achievement.v2.Achievement.CleanUp.Done"));
    }

}
