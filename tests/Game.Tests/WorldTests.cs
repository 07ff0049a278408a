/*
 * Drives the full game through scripted input and checks that world interactions work and persist.
 * Each test boots the start menu, writes a save through `ContinueWith`, then boots again and
 * clicks Continue, so play starts from a known inventory, position and facing. The `Type` helper
 * runs text commands such as "press", "hold", "move" and "wait N", where N counts frames. `Choose`
 * and `Pick` select a card from the hand by its id. Assertions read game singletons, scene objects
 * and save strings to confirm what the input did.
 */
using System.Linq;
using GameStart;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityStandIn;
using Xunit;

public class WorldTests
{
    /// <summary>
    /// Searches inactive objects too, so a resource that is hidden is still found; First throws if
    /// no breakable carries the tag.
    /// </summary>
    static breakableLogic Resource(string tag) =>
        Object.FindObjectsByType<breakableLogic>(FindObjectsInactive.Include, FindObjectsSortMode.None).First(b => b.CompareTag(tag));

    static float DirtAt(Vector3 world)
    {
        // Reads one alphamap sample under a world point. The point is made terrain-local and each
        // axis is scaled to a 0..(size-1) grid. For example, with a 100 m wide terrain and a
        // 513-texel alphamap, local x 50 gives 50/100*512 = 256.
        Terrain terrain = Terrain.activeTerrain;
        TerrainData data = terrain.terrainData;
        Vector3 local = world - terrain.transform.position;
        int x = Mathf.RoundToInt(local.x / data.size.x * (data.alphamapWidth - 1));
        int y = Mathf.RoundToInt(local.z / data.size.z * (data.alphamapHeight - 1));
        // Returns the weight of splat layer 1 at that texel, which the tests read as dirt.
        return data.GetAlphamaps(x, y, 1, 1)[0, 0, 1];
    }

    // Continues a game saved past the tutorial (every tool's lesson learned) with the given cards,
    // the player standing at `at` and looking along `yaw`, as the game saves them.
    static void ContinueWith(Vector3 at, float yaw, params (int id, int quantity)[] cards) => ContinueWith(null, at, yaw, cards);

    static void ContinueWith(System.Action save, Vector3 at, float yaw, params (int id, int quantity)[] cards)
    {
        // The first boot yields a string that is handed back through UNITY_STANDIN_DATA before the
        // second boot.
        string data = TestWorld.Boot(Scenes.StartMenu);
        // The caller's extra keys go in first, so any of the fixed keys below overwrite them if
        // set again.
        save?.Invoke();
        CardenSave.SetInt(NewGameLetterCinematic.CompletedKey, 1);
        CardenSave.SetInt(TutorialResumeProgress.PhaseKey, 2);
        // These three values mark the intro and tutorial as done, so Continue lands straight in
        // free play.
        CardenSave.SetInt(TutorialDialogueManager.LearningKey, -1);
        var inventory = new InventoryProgress.Snapshot();
        foreach (var (id, quantity) in cards)
            inventory.cards.Add(new InventoryProgress.Entry { id = id, quantity = quantity, durability = 20, acquired = true });
        CardenSave.SetString(InventoryProgress.SaveKey, JsonUtility.ToJson(inventory));
        CardenSave.SetString(PlayerLocationProgress.SaveKey, JsonUtility.ToJson(new PlayerLocationProgress.State
        { scene = "Assets/Scenes/Main.unity", position = at, rotation = new Vector3(0f, yaw, 0f) }));
        // The save must actually reach storage before the host is reset, or Continue would load
        // nothing.
        Assert.True(CardenSave.SaveNow());
        Host.Reset();
        System.Environment.SetEnvironmentVariable("UNITY_STANDIN_DATA", data);
        Scenes.RegisterAll();
        Host.Boot(Scenes.StartMenu);
        // The 200-frame wait lets the Main scene load and restore the save before a test acts.
        Type("click Continue", "wait 200");
    }

    /// <summary>
    /// A command that the program rejects fails the test at once, rather than being silently
    /// skipped.
    /// </summary>
    static void Type(params string[] lines) { foreach (string line in lines) Assert.True(Program.Command(line)); }

    // Opens the hand, steps forward to the card and chooses it.
    static void Choose(int card)
    {
        Type("press <Keyboard>/tab", "wait 200");
        Pick(card);
    }

    // Steps forward through the open hand to the card and chooses it.
    internal static void Pick(int card)
    {
        // Steps at most ten times. A null selection counts as a mismatch, so stepping goes on.
        for (int i = 0; i < 10 && TestingHand.Instance.CurrentSelectedCard?.idNumber != card; i++)
            Type("press <Gamepad>/rightShoulder", "wait 30");
        // If the card was not reached within ten steps, this click chooses whatever card is
        // selected.
        Type("press <Mouse>/leftButton", "wait 60");
    }

    static void Click(int times, int frames)
    {
        for (int i = 0; i < times; i++) Type("press <Mouse>/leftButton", "wait " + frames);
    }

    /// <summary>
    /// Throws if the card id is unknown; otherwise returns the current count, which may be zero.
    /// </summary>
    static int Owned(int id) => CardManager.Instance.GetCardById(id).quantity;

    [Fact]
    public void TheAxeFellsBambooWhoseLootTheMagnetPullsInAndItsStubbleRegrows()
    {
        // Only card 46 is owned; choosing it must equip the axe.
        ContinueWith(new Vector3(0f, 1f, 6f), 0f, (46, 1));
        Choose(46);
        Assert.Equal(ToolSystem.ToolType.Axe, ToolSystem.Instance.currentTool);
        // Six swings, 150 frames apart, fell the bamboo; the extra 300 frames give the dropped
        // loot time to reach the hand.
        Click(6, 150);
        Type("wait 300");
        Assert.Equal(2, Owned(10));
        Assert.True(CardManager.Instance.GetCardById(46).durability < 20);
        // The resource's save string records that it is depleted.
        Assert.Contains("\"depleted\":true", CardenSave.GetString(Resource("Bamboo-Interactive").GetComponent<ResourceWorldProgress>().SaveKey));
        Assert.NotNull(GameObject.Find("Bamboo stubble"));
        // After 1920 more frames the stubble has been replaced by a fresh clone.
        Type("wait 1920");
        Assert.Null(GameObject.Find("Bamboo stubble"));
        Assert.NotNull(GameObject.Find("Bamboo(Clone)"));
    }

    [Fact]
    public void AHandShakingATreeDropsLootThatTheMagnetPullsIntoTheHand()
    {
        // With an axe owned, no recovery log is due: the shake drops from the tree's loot.
        ContinueWith(new Vector3(6f, 1f, 3f), 0f, (46, 1));
        // No tool is chosen, so these four clicks are hand shakes; any one of the three loot cards
        // counts.
        Click(4, 60);
        Type("wait 300");
        Assert.True(Owned(1) + Owned(11) + Owned(17) > 0);
    }

    [Fact]
    public void ASlingshotCraftedFromBranchesAndARockShotChargedAtATreeSpendsARockAndDropsLoot()
    {
        // The table placed behind the player and used: Tools, the slingshot's recipe, craft, close.
        ContinueWith(new Vector3(6f, 1f, 3f), 180f, (34, 1), (1, 2), (4, 6));
        Choose(34);
        // Places the chosen table, tilts the view down onto it and clicks it open.
        Type("press <Mouse>/leftButton", "wait 120", "move <Mouse>/delta 0 -30", "wait 10", "press <Mouse>/leftButton", "wait 120");
        // Each loop is capped at six tries, so a menu that never reaches the target fails the
        // assertion instead of hanging.
        for (int i = 0; i < 6 && craftingTable.Instance.BrowserLevel != craftingTable.CraftBrowserLevel.Recipes; i++) Type("press <Keyboard>/enter", "wait 60");
        for (int i = 0; i < 6 && craftingTable.Instance.PreviewRecipe?.result.idNumber != 30; i++) Type("press <Keyboard>/d", "wait 60");
        // Confirms the recipe and then crafts it; escape closes the table.
        Type("press <Keyboard>/enter", "wait 60", "press <Keyboard>/enter", "wait 60", "press <Keyboard>/escape", "wait 120");
        Assert.Equal(1, Owned(30));
        TestWorld.AimAt(new Vector3(6f, 1.5f, 6f));
        Choose(30);
        Assert.Equal(ToolSystem.ToolType.SlingShot, ToolSystem.Instance.currentTool);
        // Held for 25 frames to charge the shot, then released. Six of card 4 went in and four
        // remain after the craft and the shot.
        Type("hold <Mouse>/leftButton", "wait 25", "release <Mouse>/leftButton", "wait 300");
        Assert.Equal(4, Owned(4));
        Assert.True(Owned(1) + Owned(11) + Owned(17) > 0);
    }

    [Fact]
    public void GrassPickedByHandDropsASeedThatTheMagnetPullsInAndRegrowsToBePickedAgain()
    {
        ContinueWith(new Vector3(-16f, 1f, 0f), 0f);
        Click(1, 60);
        Type("wait 300");
        // Exactly one of the three seed cards arrives per pick; after 1500 frames the grass can be
        // picked again.
        Assert.Equal(1, Owned(5) + Owned(74) + Owned(75));
        Type("wait 1500");
        Click(1, 60);
        Type("wait 300");
        Assert.Equal(2, Owned(5) + Owned(74) + Owned(75));
    }

    [Fact]
    public void ASavedRainAndItsForecastsComeBackOnContinue()
    {
        // The save puts rain at weather 1 and a day forecast of 1, which must come back as active
        // rain and a Rain forecast.
        ContinueWith(() => CardenSave.SetString("WorldCycle.v1", "{\"version\":1,\"day\":2,\"daytime\":true,\"elapsed\":10," +
            "\"dayDuration\":600,\"weather\":1,\"forecastDay\":1,\"forecastNight\":2}"), new Vector3(0f, 1f, -5f), 0f);
        Assert.True(WeatherLogic.Instance.rainWeather.activeSelf);
        Assert.Equal(WeatherLogic.WeatherType.Rain, WeatherLogic.Instance.ForecastDay);
    }

    [Fact]
    public void ThreeHandHitsBreakTheVineAndTheCutIsSaved()
    {
        ContinueWith(new Vector3(-3f, 1f, 1.5f), 0f);
        VineAxeCuttable vine = Object.FindAnyObjectByType<VineAxeCuttable>();
        string key = vine.GetComponent<ResourceWorldProgress>().SaveKey;
        // The number of clicks follows the vine's own hit constant. The save key is read
        // beforehand because the vine object is destroyed.
        Click(VineAxeCuttable.HandHitsRequired, 20);
        Type("wait 30");
        // The Unity equality overload makes a destroyed object compare equal to null.
        Assert.True(vine == null);
        Assert.Contains("\"depleted\":true", CardenSave.GetString(key));
    }

    // Before the plot for sale, looking down at it.
    static void ContinueAtThePlotForSale(int coins, params (int id, int quantity)[] cards) => ContinueAtThePlotForSale(coins, null, cards);

    static void ContinueAtThePlotForSale(int coins, System.Action save, params (int id, int quantity)[] cards)
    {
        // The coin count is written as its own save key before any extra keys from the caller.
        ContinueWith(() => { CardenSave.SetInt("CountDollar", coins); save?.Invoke(); }, new Vector3(-12f, 1f, -8.5f), 0f, cards);
        // Tilts the view down onto the plot.
        Type("move <Mouse>/delta 0 -40", "wait 5");
    }

    // Looking away switches off a plot's outline (its first child), not the rest of it.
    static void LookAway(string part)
    {
        Type("move <Mouse>/delta 90 0", "wait 40");
        // GameObject.Find returns only active objects, so this proves the named part stays active
        // while the view is turned away.
        Assert.NotNull(GameObject.Find(part));
        Type("move <Mouse>/delta -90 0", "wait 40");
    }

    [Fact]
    public void APlotIsBoughtWithEnoughCoinsBuiltPlantedAndHarvested()
    {
        ContinueAtThePlotForSale(10);
        LookAway("Flag");
        // Ten coins cannot pay for the plot: the balance stays 10 and the unbought plot remains.
        Click(1, 200);
        Pick(70);
        Assert.Equal(10, coinFXScript.Balance);
        Assert.NotNull(Object.FindAnyObjectByType<FarmPlotbreakableLogic>());

        ContinueAtThePlotForSale(100, (90, 2), (1, 1), (74, 6));
        Click(1, 200);
        Pick(70);
        // With 100 coins the purchase goes through, so the plot costs 100 - 55 = 45.
        Assert.Equal(55, coinFXScript.Balance);
        LookAway("Chest");
        Click(1, 200);
        // Building consumes both card 90s and the card 1, leaving none.
        Pick(90); Pick(90); Pick(1);
        Assert.Equal(0, Owned(90) + Owned(1));
        Type("wait 60");
        Click(1, 200);
        // Six seeds fill the rows; Pick(24) then confirms the planting.
        for (int seed = 0; seed < 6; seed++) Pick(74);
        Pick(24);
        Assert.Equal(0, Owned(74));
        Type("move <Mouse>/delta 90 0", "wait 5");
        PlotFinalSetupLogic plot = Object.FindObjectsByType<PlotFinalSetupLogic>(FindObjectsSortMode.None).Single(p => p.name == "Row Plot(Clone)");
        // With the view turned away, every spawn point's first child must still show.
        Assert.All(plot.spawnPoints, spot => Assert.True(spot.GetChild(0).gameObject.activeInHierarchy));
        // 1300 frames let the crops ripen, and one click harvests six of card 29.
        Type("move <Mouse>/delta -90 0", "wait 1300");
        Click(1, 200);
        Assert.Equal(6, Owned(29));
    }

    [Fact]
    public void TheWaterCanFillsAtThePondAndPoursOnAPlantedPlotWhichKeepsItsWaterOnContinue()
    {
        ContinueWith(new Vector3(3f, 1f, 7.5f), 0f, (59, 1));
        Choose(59);
        // Three clicks at the pond fill the can to level 3.
        Click(3, 120);
        Assert.Equal(3, HUDLogic.Instance.waterCanData.currentWaterLevel);

        // A clear day, so no rain tops the plot up: the plot bought, built and planted.
        ContinueAtThePlotForSale(100, () =>
        {
            CardenSave.SetInt(WaterCanStorage.SaveKey, 3);
            // This world cycle sets no weather, so no rain tops the plot up and its water only
            // drains.
            CardenSave.SetString("WorldCycle.v1", "{\"version\":1,\"day\":2,\"daytime\":true,\"elapsed\":10,\"dayDuration\":600}");
        }, (90, 2), (1, 1), (59, 1), (74, 1));
        Click(1, 200);
        Pick(70);
        Click(1, 200);
        Pick(90); Pick(90); Pick(1);
        Type("wait 60");
        Click(1, 200);
        Pick(74);
        Pick(24);
        Type("wait 120");
        PlotFinalSetupLogic plot = Object.FindAnyObjectByType<PlotFinalSetupLogic>();
        float dried = plot.instancePlotData.currentWaterLevel;
        // After 120 frames planted, the plot's water has dropped below 100, giving a level to
        // compare the pour against.
        Assert.True(dried < 100f);
        Choose(59);
        Click(1, 200);
        // One pour spends one unit from the can and raises the plot's water.
        Assert.Equal(2, HUDLogic.Instance.waterCanData.currentWaterLevel);
        float watered = plot.instancePlotData.currentWaterLevel;
        Assert.True(watered > dried);
        Assert.Contains("\"finished\":true", CardenSave.GetString("FarmPlot.v2.Garden"));

        // Back at the start menu and on again: the plot is there with its water (less what drained).
        Type("press <Keyboard>/escape", "wait 5", "click Quit", "wait 10", "click Continue", "wait 300");
        float kept = Object.FindAnyObjectByType<PlotFinalSetupLogic>().instancePlotData.currentWaterLevel;
        // After quitting and continuing, the plot keeps its water, less under two units lost to
        // draining while it loads.
        Assert.True(kept > watered - 2f && kept <= watered, kept + " after " + watered);
    }

    [Fact]
    public void TheAxeFellsTheTreeItsLogsAreCollectedAndTheShovelDigsOutItsStump()
    {
        ContinueWith(new Vector3(6f, 1f, 3f), 0f, (46, 1), (49, 1));
        Choose(46);
        // Twelve axe swings fell the tree and leave a stump.
        Click(12, 150);
        Type("wait 300");
        Assert.Equal(2, Owned(2));
        Assert.True(CardManager.Instance.GetCardById(46).durability < 20);
        // One of the region's two trees may be cleared for good.
        Assert.NotNull(Object.FindAnyObjectByType<TreeStumpRegrowth>());
        Choose(49);
        // The shovel is aimed down at the stump; digging removes it and yields one dirt card.
        Type("move <Mouse>/delta 0 -34", "wait 5");
        Click(1, 300);
        Assert.Null(Object.FindAnyObjectByType<TreeStumpRegrowth>());
        Assert.Equal(1, Owned(CardDatabase.DirtCardID));
    }

    [Fact]
    public void ThePickaxeMinesTheRockItsDirtGoesAndItsRockAndCoalAreCollected()
    {
        ContinueWith(new Vector3(-6f, 1f, 3f), 0f, (45, 1));
        breakableLogic rock = Resource("Rock-Interactive");
        // Before mining, the terrain under the rock is mostly dirt; afterwards the weight there is
        // exactly zero.
        Assert.True(DirtAt(rock.transform.position) > 0.5f);
        Choose(45);
        Click(8, 150);
        Type("wait 300");
        // Mining yields one each of cards 4 and 12.
        Assert.Equal(1, Owned(4));
        Assert.Equal(1, Owned(12));
        Assert.Equal(0f, DirtAt(rock.transform.position));
        Assert.Contains("\"depleted\":true", CardenSave.GetString(rock.GetComponent<ResourceWorldProgress>().SaveKey));
    }

    [Fact]
    public void TheShovelDigsOutDeadFoliageAndGrassLeavingHolesAndDirt()
    {
        ContinueWith(new Vector3(-9f, 1f, 0f), 0f, (49, 1));
        // Tilts the view down before choosing the shovel so the dig lands on the ground in front.
        Type("move <Mouse>/delta 0 -30", "wait 5");
        Choose(49);
        Click(1, 200);
        Type("wait 300");
        Assert.Null(GameObject.Find("Dead Foliage"));
        Assert.NotNull(GameObject.Find("Empty Hole(Clone)"));
        Assert.Equal(1, Owned(CardDatabase.DirtCardID));

        // A tuft of grass is dug out where it grows.
        ContinueWith(new Vector3(-16f, 1f, 0f), 0f, (49, 1));
        Type("move <Mouse>/delta 0 -30", "wait 5");
        // Counts grass before digging, so the test checks that exactly one tuft was removed.
        int grass = GameObject.FindGameObjectsWithTag("Grass-Interactive").Length;
        Choose(49);
        Click(1, 200);
        Type("wait 300");
        Assert.Equal(grass - 1, GameObject.FindGameObjectsWithTag("Grass-Interactive").Length);
        Assert.NotNull(GameObject.Find("Empty Hole(Clone)"));
    }

    [Fact]
    public void TheHammerMendsTheBrokenFence()
    {
        ContinueWith(new Vector3(9f, 1f, -3f), 0f, (76, 1));
        Choose(76);
        Click(8, 150);
        Type("wait 300");
        // Hammering replaces the broken fence with a fence clone and wears the hammer.
        Assert.Null(GameObject.Find("Broken Fence"));
        Assert.NotNull(GameObject.Find("Fence(Clone)"));
        Assert.True(CardManager.Instance.GetCardById(76).durability < 20);
    }

    [Fact]
    public void MainHoldsThePlayerOnTheTerrainWithTheHandToolAndTreesWithWindLodAndProgress()
    {
        // Boots straight into Main without a save; two frames are run so singletons and components
        // are in place.
        TestWorld.Boot();
        Host.Run(2);
        Assert.Same(Scenes.Player, playerMovement.Instance.gameObject);
        Assert.NotNull(Scenes.Player.GetComponentInChildren<PlayerCameraHorizon>());
        Assert.Equal(ToolSystem.ToolType.Hand, ToolSystem.Instance.currentTool);
        Assert.Equal("Terrain", Terrain.activeTerrain.name);
        GameObject tree = Resource("Tree-Interactive").gameObject;
        Assert.NotNull(tree.GetComponent<AnchoredTreeWind>());
        Assert.NotNull(tree.GetComponent<LODGroup>());
        Assert.NotNull(tree.GetComponent<TreeWorldProgress>());
        Assert.NotNull(Resource("Bamboo-Interactive").GetComponent<AnchoredTreeWind>());
        // Only trees and bamboo sway in the wind; the rock must not.
        Assert.Null(Resource("Rock-Interactive").GetComponent<AnchoredTreeWind>());
    }

    [Fact]
    public void HoldingForwardWalksThePlayerAndTheCameraKeepsItsHorizonLevelTheEastShoreLeadsIntoTheSeaAndTheCausewayKeepsThePlayerOnIt()
    {
        ContinueWith(new Vector3(0f, 1f, -5f), 0f);
        Transform camera = Scenes.Player.GetComponentInChildren<PlayerCameraHorizon>().transform;
        Vector3 start = Scenes.Player.transform.position;
        Type("move <Mouse>/delta 40 -20", "hold <Keyboard>/w", "wait 30", "release <Keyboard>/w");
        Assert.True(Vector3.Distance(Scenes.Player.transform.position, start) > 1f);
        // The camera's right axis stays perpendicular to world up after the mouse turns, so the
        // view has no roll.
        Assert.True(Mathf.Abs(Vector3.Dot(camera.right, Vector3.up)) < 0.001f);

        // East off the shore by the arrival, swum out to the sea's border rocks.
        ContinueWith(new Vector3(58f, 1f, 12f), 90f);
        // Walking east for 1800 frames carries the player into the sea, stopping between x 120 and
        // 130 at the border rocks.
        Type("hold <Keyboard>/w", "wait 1800", "release <Keyboard>/w", "wait 5");
        Vector3 at = Scenes.Player.transform.position;
        Assert.True(at.x > 120f && at.x < 130f && playerMovement.Instance.isInWater, at.ToString());

        // A step south off the causeway past the sea meets the border rocks along it.
        ContinueWith(new Vector3(159f, 1f, 90f), 180f);
        Type("hold <Keyboard>/w", "wait 60", "release <Keyboard>/w", "wait 30");
        at = Scenes.Player.transform.position;
        // Walking south from the causeway, the player stays on it: z stays above 86 and y above
        // 0.5.
        Assert.True(at.z > 86f && at.y > 0.5f, at.ToString());
    }

    [Fact]
    public void TheHandCarriesThePotWhichStaysWholeDroppedStandingButBreaksDroppedFromAJump()
    {
        ContinueWith(new Vector3(2.5f, 1f, -9f), 0f);
        GameObject pot = GameObject.Find("Clay Pot");
        // Picked up looking down at it, carried looking ahead, dropped where the player stands.
        Type("move <Mouse>/delta 0 -35", "wait 5");
        Click(1, 30);
        Assert.True(PushPullLogic.Instance.IsHolding(pot));
        // A held pot is parented to the tool's hold point.
        Assert.Same(ToolSystem.Instance.holdPoint, pot.transform.parent);
        Type("move <Mouse>/delta 0 35", "wait 5");
        Click(1, 90);
        Assert.True(pot.activeSelf);
        Assert.False(PushPullLogic.Instance.IsCurrentlyHolding());
        // Dropped from standing, the pot stays active and is detached from the player.
        Assert.Null(pot.transform.parent);
        // Again, now let go at the top of a jump.
        Type("move <Mouse>/delta 0 -35", "wait 5");
        Click(1, 30);
        Assert.True(PushPullLogic.Instance.IsHolding(pot));
        // Space starts a jump; 12 frames later, near its top, the pot is let go.
        Type("move <Mouse>/delta 0 35", "wait 5", "press <Keyboard>/space", "wait 12");
        Click(1, 90);
        // The pot breaks and is hidden, then is active again 300 frames later.
        Assert.False(pot.activeSelf);
        Type("wait 300");
        Assert.True(pot.activeSelf);
    }

    [Fact]
    public void StandingOnABorderRockSlidesThePlayerOffItsSide()
    {
        // Saved standing on the west border rock's top (x -100.5 to -99.5, 20 m high).
        ContinueWith(new Vector3(-99.8f, 21.1f, 0f), 90f);
        Vector3 at = Scenes.Player.transform.position;
        // From the rock's top at x -99.8, the player ends east of the -99.5 edge and below 2 m.
        Assert.True(at.x > -99.5f && at.y < 2f);
    }

    [Fact]
    public void TheGardenGateOpensForThePlayerAndClosesAfterTheyLeave()
    {
        ContinueWith(new Vector3(12f, 1f, -20f), 0f);
        GateInteract gate = Object.FindAnyObjectByType<GateInteract>();
        Assert.False(gate.IsOpen());
        // Walking forward for 150 frames reaches the gate, which opens; backing away for 200
        // frames and waiting 150 more closes it.
        Type("hold <Keyboard>/w", "wait 150", "release <Keyboard>/w", "wait 10");
        Assert.True(gate.IsOpen());
        Type("hold <Keyboard>/s", "wait 200", "release <Keyboard>/s", "wait 150");
        Assert.False(gate.IsOpen());
    }

    [Fact]
    public void ThePlayerSwimsInTheSeaAndStopsOnLeavingIt()
    {
        ContinueWith(new Vector3(0f, 1f, -43f), 180f);
        // Facing 180° and walking forward takes the player into the sea; walking back out clears
        // isInWater.
        Type("hold <Keyboard>/w", "wait 60", "release <Keyboard>/w", "wait 5");
        Assert.True(playerMovement.Instance.isInWater);
        Type("hold <Keyboard>/s", "wait 120", "release <Keyboard>/s", "wait 5");
        Assert.False(playerMovement.Instance.isInWater);

        // Swum north in the east sea onto the causeway's side, the player climbs out onto it.
        ContinueWith(new Vector3(100f, 1f, 80f), 0f);
        // Swimming north reaches the causeway's side, and the player climbs out above it, out of
        // the water.
        Type("hold <Keyboard>/w", "wait 180", "release <Keyboard>/w", "wait 5");
        Vector3 at = Scenes.Player.transform.position;
        Assert.True(at.z > 86f && at.y > 0.5f && !playerMovement.Instance.isInWater, at.ToString());
    }

    [Fact]
    public void AHandPressOnTheRecordPlayerPutsOnTheNextRecord()
    {
        ContinueWith(new Vector3(-4f, 1f, -10f), 0f);
        Type("move <Mouse>/delta 0 -30", "wait 5");
        RecordPlayerInteraction deck = Object.FindAnyObjectByType<RecordPlayerInteraction>();
        // Just five frames after the press, the deck is changing records; after 150 frames it is
        // playing.
        Click(1, 5);
        Assert.True(deck.IsChanging);
        Type("wait 150");
        Assert.True(deck.IsPlaying);
        // The first press from the saved state plays the first song.
        Assert.Same(deck.songs[0], soundManager.Instance.RecordClip);
    }

    [Fact]
    public void ASeedPlantedInTheDugHoleDropsThenItsSeedlingPopsUp()
    {
        ContinueWith(new Vector3(-9f, 1f, 0f), 0f, (49, 1), (5, 2));
        Type("move <Mouse>/delta 0 -30", "wait 5");
        Choose(49);
        // Digs a hole first; card 5 then plants into it.
        Click(1, 200);
        Type("wait 300");
        Choose(5);
        // Checked only two frames after the click, while the seed is still dropping.
        Click(1, 2);
        var planting = Object.FindAnyObjectByType<SeedPlantingPresentation>();
        Assert.Null(GameObject.Find("Empty Hole(Clone)"));
        Assert.Equal(1, Owned(5));
        Assert.True(planting.IsPlanting);
        // The seedling stays hidden while planting runs, and appears once it ends, within 180
        // frames.
        Assert.False(planting.seedling.gameObject.activeSelf);
        Type("wait 180");
        Assert.False(planting.IsPlanting);
        Assert.True(planting.seedling.gameObject.activeSelf);
    }
}
