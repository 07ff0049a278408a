using Action = System.Action;
using FormattableString = System.FormattableString;
using System.Linq;
using GameStart;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityStandIn;
using Xunit;

public class BoatTests
{
    static T Find<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single();

    static void Type(params string[] lines) { foreach (var line in lines) Program.Command(line); }

    /// Presses a control and lets the game answer it.
    static void Press(string control, int frames = 30) => Type("press " + control, "wait " + frames);


    static string Cards(params (int id, int quantity)[] cards) => JsonUtility.ToJson(new InventoryProgress.Snapshot
    {
        cards = cards.Select(c => new InventoryProgress.Entry { id = c.id, quantity = c.quantity }).ToList()
    });

    /// Continues, from the start menu, a game that play saved past the tutorial with the player
    /// standing where given, after writing the save keys the game writes for the progress.
    static void Continue(Vector3 standing, float heading, Action save)
    {
        TestWorld.Boot(Scenes.StartMenu);
        CardenSave.SetInt(NewGameLetterCinematic.CompletedKey, 1);
        CardenSave.SetInt(TutorialResumeProgress.PhaseKey, 2);
        CardenSave.SetString(PlayerLocationProgress.SaveKey, JsonUtility.ToJson(new PlayerLocationProgress.State
        {
            scene = "Assets/Scenes/" + Scenes.Main + ".unity", position = standing, rotation = new Vector3(0f, heading, 0f)
        }));
        save();
        SceneManager.LoadScene(Scenes.StartMenu);
        Type("wait 2", "click Continue", "wait 400");
    }

    [Fact]
    public void TheDockTakesLogsAndCoalOneAtATimeThenCoinsAndItsCinematicOpensTheShop()
    {
        // The dock project is under way; the player stands before its chest with the materials.
        Continue(new Vector3(30f, 1f, -4.1f), 0f, () =>
        {
            CardenSave.SetInt("Upgrades.Dock.Level", 1);
            CardenSave.SetString(InventoryProgress.SaveKey, Cards((2, 6), (12, 5), (11, 1)));
            CardenSave.SetInt("CountDollar", 50);
        });
        Type("move <Mouse>/delta 0 -35", "wait 30");
        Press("<Mouse>/leftButton", 60);
        Assert.True(ToolSystem.Instance.DockTerminal.GetBool("Open"));
        var hand = TestingHand.Instance;
        // The chest's hand offers logs, coal and coins; the apple isn't among them. The first press
        // turns the hand to the logs the chest needs first.
        Assert.Equal(new[] { 24, 12, 2, 132 }, hand.cards.Select(c => c.GetComponentInChildren<cardInfo>(true).cardID.idNumber));
        Press("<Mouse>/leftButton");
        Assert.Equal(2, hand.CurrentSelectedCard.idNumber);
        for (int logs = 1; logs <= 5; logs++)
        {
            Press("<Mouse>/leftButton");
            Assert.Equal(logs, CardenSave.GetInt("Upgrades.Dock.Logs"));
        }
        // A sixth log is refused and the hand turns to the coal it still needs.
        Press("<Mouse>/leftButton");
        Assert.Equal(5, CardenSave.GetInt("Upgrades.Dock.Logs"));
        Assert.Equal(1, CardManager.Instance.GetCardById(2).quantity);
        Assert.Equal(12, hand.CurrentSelectedCard.idNumber);
        for (int coal = 1; coal <= 5; coal++)
        {
            Press("<Mouse>/leftButton");
            Assert.Equal(coal, CardenSave.GetInt("Upgrades.Dock.Coal"));
        }
        Press("<Mouse>/leftButton");
        Assert.Equal(CardID.CoinCardId, hand.CurrentSelectedCard.idNumber);
        // A press pays a coin; holding select pays all the coins the chest still needs.
        Press("<Mouse>/leftButton");
        Assert.Equal(1, CardenSave.GetInt("Upgrades.Dock.Coins"));
        Type("hold <Mouse>/leftButton", "wait 40", "release <Mouse>/leftButton", "wait 5");
        Assert.Equal(2, CardenSave.GetInt("Upgrades.Dock.Level"));
        Assert.True(DockUpgradeTerminal.Instance.IsBuilding);
        Type("wait 1500");
        Assert.True(DockUpgradeTerminal.IsReady);
        Assert.Equal(1, CardManager.Instance.GetCardById(11).quantity);
        var boat = NPCBoatTest.Instance;
        Assert.Equal(new Vector3(34f, .89f, 0f), boat.transform.position);
        Assert.True(boat.GetComponent<BoatDailyMerchantRoutine>().IsOpen);
        Assert.True(BoatCaptainMovement.Instance.IsMerchantMode);
        Assert.Equal(4, boat.GetComponentsInChildren<BoatShopStockItem>().Count(i => i.Offer.mysteryPack));
    }

    [Fact]
    public void BoardingFromTheBuiltDockThePlayerFillsACartOnlyWithWhatTheCoinsCoverAndTheCaptainSellsIt()
    {
        // The dock was built and the half-price first purchase spent (the captain then sent the player
        // to HQ); the player stands on the dock, facing the moored boat, with no more coins than the
        // dock's quest gave.
        Continue(new Vector3(28f, 1.1f, -.2f), 90f, () =>
        {
            CardenSave.SetInt("Upgrades.Dock.Level", 2);
            CardenSave.SetInt(BoatMerchantSales.DiscountUsedKey, 1);
            CardenSave.SetInt(GuidedIslandProgression.Prefix + "CaptainTransition", 1);
            CardenSave.SetInt("CountDollar", 0);
        });
        // The day's stock: a card on each spot of the table and four mystery packs in the barrels.
        var stock = NPCBoatTest.Instance.GetComponentsInChildren<BoatShopStockItem>();
        Assert.Equal(BoatTableStock.SpotsPerTable, stock.Count(i => i.transform.parent.name.StartsWith("Merchant Spot")));
        Assert.Equal(4, stock.Count(i => i.Offer.mysteryPack));
        // Down the dock and over the boarding boards, the captain greets the player coming aboard.
        Type("hold <Keyboard>/w", "wait 80", "release <Keyboard>/w", "wait 30");
        Assert.True(DialogueManager.Instance.IsDialogueActive);
        for (int i = 0; i < 10 && DialogueManager.Instance.IsDialogueActive; i++) Press("<Keyboard>/enter", 120);
        Assert.True(BoatMerchantSales.HasThankedPlayer);
        Type("hold <Keyboard>/w", "wait 20", "release <Keyboard>/w", "wait 30");
        Assert.True(playerMovement.Instance.transform.position.x > 32f);
        // Up to the barrels: the coins cover a mystery pack, not a card from the table as well.
        int coins = coinFXScript.Balance;
        var pack = stock.First(i => i.Offer.mysteryPack);
        var card = stock.First(i => i.transform.parent.name == "Merchant Spot 2");
        Assert.InRange(coins, pack.Offer.coins, pack.Offer.coins + card.Offer.coins - 1);
        TestWorld.AimAt(pack.transform.position);
        Type("hold <Keyboard>/w", "wait 15", "release <Keyboard>/w", "wait 30");
        TestWorld.AimAt(pack.transform.position);
        Press("<Mouse>/leftButton");
        Assert.Equal(1, BoatMerchantSales.Cart.Count);
        // The card on the table is over budget: its pill says so and a press leaves it there.
        TestWorld.AimAt(card.transform.position);
        Assert.Contains(Object.FindObjectsByType<TMPro.TMP_Text>(FindObjectsSortMode.None), t => t.isActiveAndEnabled && t.text == "OVER BUDGET");
        Press("<Mouse>/leftButton");
        Assert.Equal(1, BoatMerchantSales.Cart.Count);
        Assert.True(card.IsUnpaid && !card.IsReserved);
        // The captain, a few steps aft, sells the pack at its full price.
        TestWorld.AimAt(BoatCaptainMovement.Instance.transform.position + Vector3.up * .8f);
        Press("<Mouse>/leftButton");
        Assert.True(DialogueManager.Instance.IsDialogueActive);
        for (int i = 0; i < 10 && DialogueManager.Instance.IsDialogueActive; i++) Press("<Keyboard>/enter", 120);
        Assert.Equal(coins - pack.Offer.coins, coinFXScript.Balance);
        Assert.Equal(1, PurchasedCardPacks.Count);
        Assert.Equal(0, BoatMerchantSales.Cart.Count);
    }

    [Fact]
    public void ACardAMysteryPackAndThreeFramesBoughtAtHalfPriceOpenFromTheHandIntoTheirCards()
    {
        // Aboard the moored boat, welcomed and thanked before, by the barrels with 60 coins.
        Continue(new Vector3(34f, 1.08f, .64f), 336f, () =>
        {
            CardenSave.SetInt("Upgrades.Dock.Level", 2);
            CardenSave.SetInt(BoatMerchantSales.IntroductionKey, 1);
            CardenSave.SetInt(BoatMerchantSales.ThanksKey, 1);
            CardenSave.SetInt("CountDollar", 60);
        });
        // The editor cards' table stands on the deck aft: a turn and a look down find the indoor
        // décor box, whose first shelf sells the three picture frames (its 5th to 7th cards).
        Type("move <Mouse>/delta 166.2 -16.3", "wait 30");
        Assert.Equal("Indoor Décor Cards", RaycastShowAlert.Instance.lastHitObject.name);
        Press("<Mouse>/leftButton", 60);
        Press("<Mouse>/leftButton", 60);
        foreach (string slot in new[] { "5", "6", "7" }) { Press("<Keyboard>/" + slot, 20); Press("<Keyboard>/enter", 40); }
        Assert.Equal(3, BoatMerchantSales.Cart.Count);
        // While the box is browsed, the cart's pile draws over it: the last child of the root canvas.
        var pile = GameObject.Find("Boat Shopping Stack").transform;
        Assert.Equal(pile.parent.childCount - 1, pile.GetSiblingIndex());
        Press("<Gamepad>/buttonEast");
        Press("<Gamepad>/buttonEast", 60);
        Press("<Keyboard>/leftShift", 10);
        Assert.Null(CardStorageBox.Active);
        int frames = 3 * BoatEditorCardStock.OfferFor(CardManager.Instance.GetCardById(171)).coins;
        var stock = NPCBoatTest.Instance.GetComponentsInChildren<BoatShopStockItem>();
        var pack = stock.First(i => i.Offer.mysteryPack);
        var card = stock.First(i => i.transform.parent.name == "Merchant Spot 2");
        foreach (var item in new[] { pack, card })
        {
            TestWorld.AimAt(item.transform.position);
            Press("<Mouse>/leftButton");
        }
        Assert.Equal(5, BoatMerchantSales.Cart.Count);
        int coins = coinFXScript.Balance;
        // The captain, at the helm aft past the table, takes the first purchase at half price.
        TestWorld.AimAt(new Vector3(33.7f, Camera.main.transform.position.y, -1.5f));
        Type("hold <Keyboard>/w", "wait 12", "release <Keyboard>/w", "wait 30");
        TestWorld.AimAt(BoatCaptainMovement.Instance.transform.position + Vector3.up * .8f);
        Press("<Mouse>/leftButton");
        for (int i = 0; i < 10 && DialogueManager.Instance.IsDialogueActive; i++) Press("<Keyboard>/enter", 120);
        Assert.Equal(coins - (pack.Offer.coins + card.Offer.coins + frames + 1) / 2, coinFXScript.Balance);
        Assert.Equal(2, PurchasedCardPacks.Count);
        // Spoken to again after the first purchase, he sends the player to Cecil at HQ.
        Assert.False(GuidedIslandProgression.CaptainTransitionSeen);
        Press("<Mouse>/leftButton");
        for (int i = 0; i < 10 && DialogueManager.Instance.IsDialogueActive; i++) Press("<Keyboard>/enter", 120);
        Assert.True(GuidedIslandProgression.CaptainTransitionSeen);
        // In the hand, each pack opens: the bought cards' pack into the card and the frames, the
        // mystery pack one card a click.
        int[] pool = { 11, 2, 1 };
        int held = pool.Sum(id => CardManager.Instance.GetCardById(id).quantity), bought = CardManager.Instance.GetCardById(card.Offer.card.idNumber).quantity;
        Press("<Keyboard>/tab", 90);
        for (int opened = 0; opened < 2; opened++)
        {
            Type("click Pack Artwork", "wait 60", "click Focused Pack", "wait 60");
            for (int i = 1; i <= 4 && GameObject.Find("Mystery Card " + i) != null; i++) Type("click Mystery Card " + i, "wait 60");
            Press("<Keyboard>/enter", 60);
        }
        Assert.Equal(0, PurchasedCardPacks.Count);
        Assert.Equal(held + 5, pool.Sum(id => CardManager.Instance.GetCardById(id).quantity));
        Assert.True(CardManager.Instance.GetCardById(card.Offer.card.idNumber).quantity > bought);
        Assert.All(new[] { 171, 172, 173 }, id => Assert.Equal(1, CardManager.Instance.GetCardById(id).quantity));
    }

    [Fact]
    public void CecilsCallPutsTheChecklistInTheLogAndEatingTicksItsFoodActivity()
    {
        // Cecil's call about the island's systems was due when the game was saved.
        Continue(new Vector3(0f, 1f, -5f), 0f, () =>
        {
            CardenSave.SetString(CecilMainCardGuidance.Prefix + "Pending", "Cecil.MainCards.14.1");
            CardenSave.SetString(InventoryProgress.SaveKey, Cards((11, 2), (CardDatabase.WalkieTalkieCardID, 1)));
            CardenSave.SetFloat("CurrentHunger", 50f);
        });
        for (int i = 0; i < 10 && DialogueManager.Instance.IsDialogueActive; i++) Press("<Keyboard>/enter");
        var checklist = Resources.Load<QuestSO>(DemoRequiredActivities.ResourcePath);
        Assert.Contains(checklist, QuestLog.Instance.GetActiveQuests());
        Assert.Equal(DemoRequiredActivities.Labels, checklist.requirements.Select(r => r.requirementName));
        Press("<Keyboard>/tab", 90);
        for (int i = 0; i < 4 && TestingHand.Instance.CurrentSelectedCard.idNumber != 11; i++) Press("<Gamepad>/rightShoulder", 10);
        Press("<Mouse>/leftButton", 120);
        Assert.Equal(1, CardManager.Instance.GetCardById(11).quantity);
        var eat = checklist.requirements.Single(r => r.requirementName == "Eat a food card");
        Assert.Equal(1, eat.currentAmount);
    }

    [Fact]
    public void CecilsPickaxeCallHandsOverThePickaxeHisLinesOffer()
    {
        // Cecil's call about the pickaxe was due when the game was saved; the player has none.
        Continue(new Vector3(0f, 1f, -5f), 0f, () =>
        {
            CardenSave.SetString(CecilMainCardGuidance.Prefix + "Pending", "Cecil.MainCards.1.1");
            CardenSave.SetString(InventoryProgress.SaveKey, Cards((CardDatabase.WalkieTalkieCardID, 1)));
        });
        string said = "";
        for (int i = 0; i < 10 && DialogueManager.Instance.IsDialogueActive; i++) { Press("<Keyboard>/enter", 120); said += DialogueManager.Instance.dialogueText.text; }
        Assert.Contains("I've got a Pickaxe for you", said);
        // His gift waits in the hand as a pack, and opens into the pickaxe.
        Press("<Keyboard>/tab", 90);
        Type("click Pack Artwork", "wait 60", "click Focused Pack", "wait 60");
        Press("<Keyboard>/enter", 60);
        Assert.Equal(1, CardManager.Instance.GetCardById(45).quantity);
    }

    [Fact]
    public void CecilRadiosWhenCoalIsTheOneDockMaterialMissing()
    {
        // The chest holds all its logs and coins; the player has no coal and no pickaxe, but a radio.
        Continue(new Vector3(30f, 1f, -4.1f), 0f, () =>
        {
            CardenSave.SetInt("Upgrades.Dock.Level", 1);
            CardenSave.SetInt("Upgrades.Dock.Logs", 5);
            CardenSave.SetInt("Upgrades.Dock.Coins", 40);
            CardenSave.SetString(InventoryProgress.SaveKey, Cards((CardDatabase.WalkieTalkieCardID, 1)));
        });
        Type("wait 240");
        Assert.True(DialogueManager.Instance.IsDialogueActive);
        for (int i = 0; i < 10 && DialogueManager.Instance.IsDialogueActive; i++) Press("<Keyboard>/enter");
        Assert.Equal(1, CardenSave.GetInt(CecilDockCoalReminder.DeliveredKey));
        Assert.False(CecilDockCoalReminder.CanDeliver);
    }

    [Fact]
    public void TheOpeningBoatSailsItsLoop()
    {
        TestWorld.Boot();
        var boat = NPCBoatTest.Instance;
        var start = boat.transform.position;
        Host.Run(60);
        Assert.NotEqual(start, boat.transform.position);
    }

    [Fact]
    public void TheWakeUpCoverHoldsTheScreenBlackThenOpensTheEyesAndHandsControlBack()
    {
        TestWorld.Boot();
        Assert.True(BoatWakeUpIntro.BlocksConversation);
        Assert.NotNull(GameObject.Find("Morning Wake-Up Blackout"));
        for (int i = 0; i < 900 && BoatWakeUpIntro.BlocksConversation; i++) Host.Run(1);
        Assert.False(BoatWakeUpIntro.BlocksConversation);
        Host.Run(1);
        Assert.Null(GameObject.Find("Morning Wake-Up Blackout"));
        Assert.True(playerMovement.Instance.CanLook);
    }

    [Fact]
    public void TheBuiltDockTakesTheRefinedBoardsAndTheirRevealOnceShorewardOfItsPlace()
    {
        TestWorld.Boot();
        Host.Run(2);
        var built = Find<DockUpgradeTerminal>().level3;
        var layer = built.transform.Find("BuiltDock/AnimLayer");
        Assert.NotNull(layer.Find("Build Bridge").GetComponent<DockPlankLayout>());
        Assert.Equal("Reveal", layer.GetComponent<Animator>().runtimeAnimatorController.name);
        Assert.Equal(new Vector3(28.5f, 0f, 0f), layer.parent.position);
        DockPlankLayout.Ensure(built);
        Host.Run(1);
        Assert.Single(built.GetComponentsInChildren<DockPlankLayout>(true));
        Assert.Equal(new Vector3(28.5f, 0f, 0f), layer.parent.position);
    }

    [Fact]
    public void ADockBuiltEarlierMoorsTheBoatAtLoadAndTheShopRestocksEachNewDay()
    {
        Continue(new Vector3(0f, 1f, -5f), 0f, () => CardenSave.SetInt("Upgrades.Dock.Level", 2));
        var boat = NPCBoatTest.Instance;
        Assert.Equal(new Vector3(34f, .89f, 0f), boat.transform.position);
        Assert.True(boat.GetComponent<BoatDailyMerchantRoutine>().IsOpen);
        Assert.Contains("\"day\":1", CardenSave.GetString("Boat.Stock.v1.Table 2.0"));
        Assert.Contains("\"day\":1", CardenSave.GetString("Boat.MysteryPacks.v1.0"));
        int coins = coinFXScript.Balance;
        // Back at the start menu, the game saved on the next day, continued.
        SceneManager.LoadScene(Scenes.StartMenu);
        Type("wait 2");
        CardenSave.SetString("WorldCycle.v1", JsonUtility.ToJson(new WorldCycleSave.Snapshot { day = 2, daytime = true, dayDuration = 600f }));
        Type("click Continue", "wait 400");
        Assert.Contains("\"day\":2", CardenSave.GetString("Boat.Stock.v1.Table 2.0"));
        Assert.Contains("\"day\":2", CardenSave.GetString("Boat.MysteryPacks.v1.0"));
        // The dock's quest, completed, paid its coins once: loading again pays nothing.
        Assert.Equal(coins, coinFXScript.Balance);
    }

    [Fact]
    public void TheDemoChecklistCountsEachSystemTrialFromTheSitesThatPerformIt()
    {
        TestWorld.Boot();
        Host.Run(2);
        Assert.Equal(23, DemoRequiredActivities.Labels.Length);
        Assert.Equal(DemoRequiredActivities.Labels.Length, DemoRequiredActivities.Read().Length);
        string before = DemoSystemTrials.Signature;
        HungerMeter.Instance.AddHungerBasic();
        Assert.True(DemoSystemTrials.Read()[3]);
        Assert.NotEqual(before, DemoSystemTrials.Signature);
        // Water and refill together make one trial; a card taken out counts only once it was stored.
        DemoSystemTrials.Record("water");
        Assert.False(DemoSystemTrials.Read()[2]);
        DemoSystemTrials.Record("refill");
        Assert.True(DemoSystemTrials.Read()[2]);
        var apple = PurchasedCardPacks.Resolve(11);
        var logs = PurchasedCardPacks.Resolve(2);
        DemoSystemTrials.Deposit(logs);
        DemoSystemTrials.Withdraw(apple);
        Assert.False(DemoSystemTrials.Read()[7]);
        DemoSystemTrials.Withdraw(logs);
        Assert.True(DemoSystemTrials.Read()[7]);
        DemoSystemTrials.Decoration(apple);
        Assert.False(DemoSystemTrials.Read()[10]);
        // Advice names the first trial neither done nor skipped.
        Assert.Equal(DemoSystemTrials.Labels[0] + ".", DemoSystemTrials.Advice);
        CardenSave.SetInt(CecilQuestSkip.Prefix + 12, 1);
        Assert.Equal(DemoSystemTrials.Labels[1] + ".", DemoSystemTrials.Advice);
        Assert.False(DemoSystemTrials.Complete);
    }

    [Fact]
    public void TheReturnToHandKeyIsAddedToTheDefaultMapOnQ()
    {
        TestWorld.Boot();
        Host.Run(2);
        var action = ActionMapManager.Instance.RuntimeActions.FindAction("DefaultMap/ReturnToHand", true);
        Assert.Contains(action.bindings, b => b.path == "<Keyboard>/q" && b.groups.Contains("Keyboard&Mouse"));
        Assert.NotNull(Find<DemoKeyboardInput>());
    }
}
