using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityStandIn;
using Xunit;

public class BoatTests
{
    static T Find<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single();

    /// Builds the dock to its final level with the deposits the terminal takes, and plays the reveal.
    static void BuildDock()
    {
        var terminal = Find<DockUpgradeTerminal>();
        terminal.StartConstructionProject(false);
        for (int i = 0; i < terminal.logsRequired; i++) Assert.True(terminal.TryAddFromCard("Log"));
        for (int i = 0; i < terminal.coalRequired; i++) Assert.True(terminal.TryAddFromCard("Coal"));
        coinFXScript.AwardCoins(terminal.coinsRequired);
        Assert.True(terminal.TryContributeCoins(terminal.coinsRequired));
        for (int i = 0; i < 3000 && !DockUpgradeTerminal.IsReady; i++) Host.Run(1);
    }

    /// Boots Main and runs until the wake-up cover has opened the player's eyes.
    static void BootAwake()
    {
        TestWorld.Boot();
        for (int i = 0; i < 900 && BoatWakeUpIntro.BlocksConversation; i++) Host.Run(1);
    }

    [Fact]
    public void TheOpeningBoatSailsItsLoopAndArrivesAtTheIsland()
    {
        TestWorld.Boot();
        var boat = NPCBoatTest.Instance;
        var start = boat.transform.position;
        Host.Run(60);
        Assert.NotEqual(start, boat.transform.position);
        Assert.NotNull(boat.GetComponent<BoatDailyMerchantRoutine>());
        Assert.NotNull(boat.GetComponent<BoatDeckPuddles>());
        var beach = new GameObject("Beach").transform;
        beach.position = boat.transform.position + Vector3.forward * 2f;
        boat.SetExitDestination(beach);
        Host.Run(120);
        Assert.False(boat.boatWalls.activeSelf);
        Assert.Equal(MainStoryManager.StoryPhase.ArriveIsland, MainStoryManager.Instance.CurrentPhase);
    }

    [Fact]
    public void FinishingTheDockDocksTheBoatAndOpensTheStockedShop()
    {
        TestWorld.Boot();
        Host.Run(2);
        BuildDock();
        Assert.True(DockUpgradeTerminal.IsReady);
        Assert.Equal(2, CardenSave.GetInt("Upgrades.Dock.Level"));
        Host.Run(600);
        var boat = NPCBoatTest.Instance;
        Assert.Equal(new Vector3(34f, 0f, 0f), boat.transform.position);
        var shop = boat.GetComponent<BoatDailyMerchantRoutine>();
        Assert.True(shop.IsOpen);
        Assert.True(BoatCaptainMovement.Instance.IsMerchantMode);
        Assert.Contains("\"day\":1", CardenSave.GetString("Boat.Stock.v1.Table 2.0"));
        Assert.Equal(3, boat.GetComponentsInChildren<BoatShopStockItem>().Length);
    }

    [Fact]
    public void AQueuedPackOpensOnItsOwnScreenGrantsItsCardsAndThenCloses()
    {
        TestWorld.Boot();
        Host.Run(2);
        var apple = PurchasedCardPacks.Resolve(11);
        int held = apple.quantity;
        PurchasedCardPacks.Enqueue(new Dictionary<CardID, long> { [apple] = 2 });
        // A required reward can't be dismissed before it is opened.
        BoatPurchasePack.ForHand(PushPullLogic.Instance.gameObject).PresentRequiredReward(0);
        Assert.True(BoatPurchasePack.IsRequiredRewardFocused);
        BoatPurchasePack.DismissUnopened();
        Assert.True(BoatPurchasePack.IsFocused);
        Assert.True(GameStart.Program.Command("click Focused Pack"));
        Assert.Equal(held + 2, apple.quantity);
        Assert.Equal(0, PurchasedCardPacks.Count);
        Host.Run(2);
        BoatPurchasePack.DismissUnopened();
        Host.Run(60);
        Assert.False(BoatPurchasePack.IsFocused);
        Assert.Null(GameObject.Find("Purchased Pack Screen"));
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
        TestWorld.Boot();
        CardenSave.SetInt("Upgrades.Dock.Level", 2);
        UnityEngine.SceneManagement.SceneManager.LoadScene("Main");
        Host.Run(3);
        var boat = NPCBoatTest.Instance;
        Assert.Equal(new Vector3(34f, 0f, 0f), boat.transform.position);
        Assert.True(boat.GetComponent<BoatDailyMerchantRoutine>().IsOpen);
        Assert.Contains("\"day\":1", CardenSave.GetString("Boat.Stock.v1.Table 2.0"));
        lightingManager.Instance.currentDay = 2;
        Host.Run(2);
        Assert.Contains("\"day\":2", CardenSave.GetString("Boat.Stock.v1.Table 2.0"));
    }

    [Fact]
    public void TheDockTakesOnlyWhatItStillNeedsAndCoinsThePlayerHas()
    {
        TestWorld.Boot();
        Host.Run(2);
        var terminal = Find<DockUpgradeTerminal>();
        terminal.StartConstructionProject(false);
        Assert.False(terminal.TryAddFromCard("Plank"));
        for (int i = 0; i < terminal.logsRequired; i++) Assert.True(terminal.TryAddFromCard("Log"));
        Assert.False(terminal.TryAddFromCard("Log"));
        coinFXScript.SetBalance(3);
        Assert.True(terminal.TryContributeCoins(25));
        Assert.Equal(0, coinFXScript.Balance);
        Assert.Equal(3, CardenSave.GetInt("Upgrades.Dock.Coins"));
        Assert.False(terminal.TryContributeCoins(5));
        Assert.False(DockUpgradeTerminal.IsReady);
    }

    [Fact]
    public void TheCaptainGreetsThePlayerWhoBoardsAndSellsTheCartThroughHisStory()
    {
        BootAwake();
        BuildDock();
        Host.Run(600);
        coinFXScript.SetBalance(100);
        var boat = NPCBoatTest.Instance.transform;
        var item = boat.GetComponentsInChildren<BoatShopStockItem>().First();
        int price = item.Offer.coins;
        Assert.True(item.TrySelect());
        playerMovement.Instance.transform.position = boat.position + Vector3.up * 1.2f;
        Host.Run(60);
        Assert.True(DialogueManager.Instance.IsDialogueActive);
        // Welcome, thanks for the dock, the total, then the first choice: buy.
        for (int i = 0; i < 20 && DialogueManager.Instance.IsDialogueActive; i++) { InputDriver.Press("<Keyboard>/space"); Host.Run(30); }
        Assert.True(BoatMerchantSales.HasIntroducedBoat);
        Assert.True(BoatMerchantSales.HasThankedPlayer);
        Assert.Equal(100 - (price + 1) / 2, coinFXScript.Balance);
        Assert.Equal(1, PurchasedCardPacks.Count);
    }

    [Fact]
    public void AMysteryPackRevealsItsFourCardsOnePerClickBeforeTheScreenCloses()
    {
        TestWorld.Boot();
        Host.Run(2);
        var apple = PurchasedCardPacks.Resolve(11);
        int held = apple.quantity;
        PurchasedCardPacks.EnqueueMystery(Enumerable.Range(0, 4).Select(_ => new PurchasedCardPacks.Entry { cardId = 11, quantity = 1 }).ToList());
        BoatPurchasePack.ForHand(PushPullLogic.Instance.gameObject).PresentRequiredReward(0);
        Assert.True(GameStart.Program.Command("click Focused Pack"));
        Assert.NotNull(Object.FindAnyObjectByType<MysteryPackReveal>());
        Host.Run(60);
        for (int i = 1; i <= 4; i++)
        {
            Assert.True(GameStart.Program.Command("click Mystery Card " + i));
            Host.Run(60);
            Assert.Equal(held + i, apple.quantity);
        }
        Assert.Equal(0, PurchasedCardPacks.Count);
        BoatPurchasePack.DismissUnopened();
        Host.Run(60);
        Assert.False(BoatPurchasePack.IsFocused);
    }

    [Fact]
    public void TheShopRefusesStockThePlayerCannotPayForAndAClosedScreenIgnoresSelect()
    {
        TestWorld.Boot();
        Host.Run(2);
        BuildDock();
        Host.Run(600);
        coinFXScript.SetBalance(0);
        var item = NPCBoatTest.Instance.GetComponentsInChildren<BoatShopStockItem>().First();
        Assert.False(item.TrySelect());
        Assert.Equal(0, BoatMerchantSales.Cart?.Count ?? 0);
        var hand = BoatPurchasePack.ForHand(PushPullLogic.Instance.gameObject);
        hand.SelectFromHand(null, 0);
        Assert.False(BoatPurchasePack.IsFocused);
        Assert.False(BoatPurchasePack.HandleSelect(default));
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
    public void TheFieldGuidePagesSeenWhileItIsOpenCompleteTheGuideTrial()
    {
        BootAwake();
        // A player past the suitcase tutorial, who has had the field guide explained.
        TutorialDialogueManager.Instance.hasFullyUnpacked = TutorialDialogueManager.Instance.isFieldExplained = true;
        var guide = systemManager.Instance;
        guide.ToggleFieldGuide();
        Host.Run(2);
        foreach (int page in new[] { 2, 7 }) { FieldGuideNav.Instance.currentPage = page; DemoSystemTrials.ObserveGuide(); }
        Assert.False(DemoSystemTrials.Read()[5]);
        guide.ToggleFieldGuide();
        Host.Run(120);
        FieldGuideNav.Instance.currentPage = 6;
        DemoSystemTrials.ObserveGuide();
        Assert.False(DemoSystemTrials.Read()[5]);
        guide.ToggleFieldGuide();
        Host.Run(2);
        FieldGuideNav.Instance.currentPage = 6;
        DemoSystemTrials.ObserveGuide();
        Assert.True(DemoSystemTrials.Read()[5]);
        Assert.False(DemoSystemTrials.Read()[6]);
    }

    [Fact]
    public void TheDeparturePreviewSuspendsSavesShowsTheEndCardAndEscapeRestoresTheBoat()
    {
        BootAwake();
        var boat = NPCBoatTest.Instance.transform;
        Vector3 before = boat.position;
        BoatDeparturePreview.Request();
        Host.Run(3);
        Assert.True(BoatDeparturePreview.IsActive);
        Assert.True(CardenSave.WritesSuspended);
        Assert.NotNull(GameObject.Find("Boat departure end card"));
        Assert.True(Vector3.Distance(before, boat.position) > 10f);
        InputDriver.Press("<Keyboard>/escape");
        Host.Run(2);
        Assert.False(BoatDeparturePreview.IsActive);
        Assert.False(CardenSave.WritesSuspended);
        Assert.Null(GameObject.Find("Boat departure end card"));
        // Back on its loop where the shot took it from (it sails on a frame or two meanwhile).
        Assert.True(Vector3.Distance(before, boat.position) < 1f);
    }

    [Fact]
    public void CecilRadiosAboutCoalOnlyWhenCoalIsTheOneDockMaterialMissing()
    {
        TestWorld.Boot();
        Host.Run(2);
        CardenSave.SetInt(TutorialResumeProgress.PhaseKey, 2);
        var terminal = Find<DockUpgradeTerminal>();
        terminal.StartConstructionProject(false);
        for (int i = 0; i < terminal.logsRequired; i++) terminal.TryAddFromCard("Log");
        Assert.False(CecilDockCoalReminder.CanDeliver);
        coinFXScript.SetBalance(terminal.coinsRequired);
        terminal.TryContributeCoins(terminal.coinsRequired);
        Assert.True(CecilDockCoalReminder.CanDeliver);
        CecilDockCoalReminder.Finish();
        Assert.False(CecilDockCoalReminder.CanDeliver);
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
