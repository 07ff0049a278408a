/*
 * Runs the game's core features end to end on the test host: each test boots a scene with
 * TestWorld.Boot or the Continue helper, sends text commands through Program.Command (or
 * InputDriver), advances time with Host.Run, and then reads the outcome from the game's singletons
 * and from CardenSave. Continue and Restart share one data directory, the one Boot returns, so
 * values saved before a restart are read back by the next launch. StandingAt builds the saved
 * player location that Continue writes, so a test can start at a chosen spot on the island. The
 * waits count 60 Host.Run steps to a second, as the popup test's destroyDelay * 60 shows.
 */
using System.Linq;
using GameStart;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityStandIn;
using Xunit;

// The core part: the start menu and scene flow, sound, the pause menu, input, achievements and
// earning, coins and the daily tally, day and sleep, saving and settings, map pins, notifications,
// hunger, the grill timer, bug zones, the camera guard and the sound-shape and water helpers.
public class CoreTests
{
    // How many of the sound manager's voices are playing the given clip.
    static int Playing(string clip) =>
        soundManager.Instance.GetComponentsInChildren<AudioSource>().Count(s => s.isPlaying && s.clip != null && s.clip.name == clip);

    [Fact]
    public void NewGameReadsTheLetterIntoMainAndContinueGoesThroughLoading()
    {
        // Booting straight into the start menu with no save yet, Continue must be hidden.
        TestWorld.Boot(Scenes.StartMenu);
        Assert.False(Object.FindAnyObjectByType<CardenStartMenu>().continueButton.gameObject.activeSelf);
        Program.Command("click NewGame");
        // NewGame switches the scene at once, before any Host.Run step.
        Assert.Equal("NewGameBeginning", SceneManager.GetActiveScene().name);
        // Two letter clicks, each after 200 steps, finish the letter; 300 more steps then bring
        // Main.
        Host.Run(200); Program.Command("click LetterButton");
        Host.Run(200); Program.Command("click LetterButton");
        Host.Run(300);
        Assert.Equal("Main", SceneManager.GetActiveScene().name);
        Assert.Equal(1, CardenSave.GetInt(NewGameLetterCinematic.CompletedKey));

        // Escape opens the pause menu and its Quit returns to the start menu, where Continue now
        // shows because the run left a save behind.
        Program.Command("press <Keyboard>/escape"); Host.Run(1);
        Program.Command("click Quit"); Host.Run(2);
        Assert.True(Object.FindAnyObjectByType<CardenStartMenu>().continueButton.gameObject.activeSelf);
        Program.Command("click Continue");
        // Continue makes LoadingScene active right after the click, and Main follows within 10
        // steps; the completed-letter flag survives the round trip.
        Assert.Equal("LoadingScene", SceneManager.GetActiveScene().name);
        Host.Run(10);
        Assert.Equal("Main", SceneManager.GetActiveScene().name);
        Assert.Equal(1, CardenSave.GetInt(NewGameLetterCinematic.CompletedKey));
    }

    [Fact]
    public void NumberedCuesPlayTheirGroupDebouncedAndLoopsFollowSet()
    {
        TestWorld.Boot();
        // Two plays of the same cue in one frame give a single voice of its clip SFX076, so the
        // second one is debounced.
        CardenSfx.Play(CardenSfxId.GrillTimerComplete);
        CardenSfx.Play(CardenSfxId.GrillTimerComplete);
        Assert.Equal(1, Playing("SFX076"));
        // Played by number with a position, cue 76 starts a second voice of the same clip instead
        // of being dropped.
        CardenSfx.PlaySpatial(76, Vector3.one * 5f);
        Assert.Equal(2, Playing("SFX076"));

        var grill = new GameObject("Grill");
        // A loop turned on for an object plays SFX074 on loop from an AudioSource under it;
        // turning it off stops that same source.
        CardenSfxLoop.Set(grill, CardenSfxId.GrillCookingLoop, true);
        var loop = grill.GetComponentInChildren<AudioSource>();
        Assert.True(loop.isPlaying && loop.loop && loop.clip.name == "SFX074");
        CardenSfxLoop.Set(grill, CardenSfxId.GrillCookingLoop, false);
        Assert.False(loop.isPlaying);

        // Paused, numbered cues are dropped but menu cues still sound.
        Host.Run(5);
        Program.Command("press <Keyboard>/escape");
        CardenSfx.Play(1);
        Assert.Equal(0, Playing("SFX001"));
        CardenUiSfx.Confirm();
        Assert.Equal("UIConfirm", soundManager.Instance.sfxSource.lastOneShotClip.name);
    }

    [Fact]
    public void MusicYieldsToTheRecordAndHoldsWhileSleeping()
    {
        TestWorld.Boot();
        var sound = soundManager.Instance;
        sound.PlayMusicGroup("MusicDay", false);
        Assert.True(sound.musicSource.isPlaying);
        Assert.Equal("MusicDay", sound.musicSource.clip.name);

        // The two CardenBugBuzz components serve only as the record's competing owners.
        var owner = new GameObject("Record").AddComponent<CardenBugBuzz>();
        var other = new GameObject("Other").AddComponent<CardenBugBuzz>();
        var song = new AudioClip { name = "Song" };
        // Reserving the record stops the music even before a record clip is given.
        sound.ReserveRecord(owner);
        Assert.False(sound.musicSource.isPlaying);
        // A music group asked for while the record is reserved does not take the music source; it
        // is what plays again once the owner releases, as the ClearNight check shows.
        sound.PlayMusicGroup("ClearNight", true);
        // A record from a component that does not hold the reservation is ignored, so the owner's
        // song is what ends up on the music source.
        sound.PlayRecord(other, new AudioClip { name = "Other" });
        sound.PlayRecord(owner, song);
        Assert.Equal(song, sound.musicSource.clip);
        Assert.Same(owner, sound.RecordOwner);
        // A release by a non-owner changes nothing.
        sound.ReleaseRecord(other);
        Assert.Same(owner, sound.RecordOwner);
        sound.ReleaseRecord(owner);
        Assert.Equal("ClearNight", sound.musicSource.clip.name);

        // Sleep silences the music and waking starts it again, without a new PlayMusicGroup call.
        sound.SuspendMusicForSleep();
        Assert.False(sound.musicSource.isPlaying);
        sound.ResumeMusicAfterSleep();
        Assert.True(sound.musicSource.isPlaying);
    }

    [Fact]
    public void PauseMenuFreezesTimeSettingsSaveVolumeAndQuitsToTheStartMenu()
    {
        TestWorld.Boot();
        Host.Run(5);
        var menu = Object.FindAnyObjectByType<CardenPauseMenu>();
        Program.Command("press <Keyboard>/escape"); Host.Run(1);
        Assert.True(CardenPauseMenu.IsPaused);
        // Pausing sets Time.timeScale to 0, and resuming sets it back to 1.
        Assert.Equal(0f, Time.timeScale);
        // The gameplay HUD is hidden; the menu is not.
        Assert.True(menu.GetComponentInParent<Canvas>().isActiveAndEnabled);
        Program.Command("click Settings");
        Assert.True(CardenPauseMenu.IsPaused);
        Assert.True(menu.settingsPage.activeInHierarchy);
        // One click on the volume's minus leaves 9 saved as MasterVolume. The mixer value of -0.92
        // dB agrees with 20·log10(9/10) ≈ -0.915, compared to two decimal places.
        Program.Command("click Volume minus 0");
        Assert.Equal(9, CardenSave.GetInt("MasterVolume"));
        Assert.True(soundManager.Instance.audioMixer.GetFloat("MasterVolume", out float db));
        Assert.Equal(-0.92f, db, 2);

        // Esc leaves Settings for the home page, then resumes; the menu opens again after.
        Program.Command("press <Keyboard>/escape"); Host.Run(1);
        Assert.True(CardenPauseMenu.IsPaused && menu.homePage.activeInHierarchy);
        Program.Command("press <Keyboard>/escape"); Host.Run(1);
        Assert.False(CardenPauseMenu.IsPaused);
        Assert.Equal(1f, Time.timeScale);
        Program.Command("press <Keyboard>/escape"); Host.Run(1);
        Assert.True(CardenPauseMenu.IsPaused);
        // Quit both loads the start menu and clears the static IsPaused flag, which is read later
        // by other tests.
        Program.Command("click Quit");
        Host.Run(1);
        Assert.Equal("StartMenu", SceneManager.GetActiveScene().name);
        Assert.False(CardenPauseMenu.IsPaused);
    }

    [Fact]
    public void TheMapWidgetTakesTheInputAndEscapeGivesItBack()
    {
        // The map has been explained (bit 12 of the learned mask).
        Continue((TutorialDialogueManager.LearningKey, 1 << 12));
        Host.Run(200);
        var actions = Scenes.PlayerInput.actions;
        Assert.True(actions.FindActionMap("UseToolMap").enabled && actions.FindActionMap("MoveMap").enabled);
        // Key 3 opens the map widget: MapMap becomes the first action map and the tool map goes
        // off; Escape reverses both.
        Program.Command("press <Keyboard>/3"); Host.Run(60);
        Assert.Equal("MapMap", ActionMapManager.Instance.actionMap1Name);
        Assert.False(actions.FindActionMap("UseToolMap").enabled);
        Program.Command("press <Keyboard>/escape"); Host.Run(60);
        Assert.False(actions.FindActionMap("MapMap").enabled);
        Assert.True(actions.FindActionMap("UseToolMap").enabled);
    }

    // Continues a game whose save holds the given keys (as play wrote them): the start menu's Continue.
    static string Continue(params (string key, object value)[] saved)
    {
        string data = TestWorld.Boot(Scenes.StartMenu);
        // The finished letter and tutorial phase 2 keep the launch from wiping the save, which
        // happens at phase 0 as the restart test shows. The given keys are written after these
        // two, so they can override them.
        CardenSave.SetInt(NewGameLetterCinematic.CompletedKey, 1);
        CardenSave.SetInt(TutorialResumeProgress.PhaseKey, 2);
        // An int goes through SetInt and a float through SetFloat; anything else is cast to
        // string, so any other value type throws InvalidCastException.
        foreach (var (key, value) in saved)
            if (value is int number) CardenSave.SetInt(key, number);
            else if (value is float real) CardenSave.SetFloat(key, real);
            else CardenSave.SetString(key, (string)value);
        // Saving to disk and restarting on the same data directory makes the start menu's Continue
        // read these values as a real launch would; 10 steps then reach Main.
        CardenSave.SaveNow();
        Restart(data);
        Program.Command("click Continue");
        Host.Run(10);
        // The data directory is returned so the caller can restart on it again.
        return data;
    }

    // A saved spot in Main: where the player stood, facing the given heading.
    static (string, object) StandingAt(float x, float z, float heading) => (PlayerLocationProgress.SaveKey,
        $"{{\"version\":1,\"scene\":\"Assets/Scenes/Main.unity\",\"position\":{{\"x\":{x},\"y\":1,\"z\":{z}}},\"rotation\":{{\"x\":0,\"y\":{heading},\"z\":0}}}}");

    [Fact]
    public void AFirstPhotoCompletesItsAchievementPaysCoinsAndNotifies()
    {
        // The camera has been explained (bit 9 of the learned mask).
        Continue((TutorialDialogueManager.LearningKey, 1 << 9));
        Host.Run(200);
        int coins = coinFXScript.Balance;
        // Key 2 takes up the camera, and after 120 steps the left button takes a photo.
        Program.Command("press <Keyboard>/2"); Host.Run(120);
        Program.Command("press <Mouse>/leftButton");
        // Waits at most 5000 steps for the achievement's done flag, then 10 more so the coins and
        // the notification land before the checks.
        for (int i = 0; i < 5000 && CardenSave.GetInt("Achievement.v2.Achievement.Photography.Done") == 0; i++) Host.Run(1);
        Host.Run(10);
        // The achievement's 50 coins, beside the film's own first-use reward.
        Assert.True(coinFXScript.Balance >= coins + 50);
        // The true argument includes inactive children, so the QuestLabel text is found even if
        // its popup is hidden.
        Assert.Equal("Achievement Unlocked: Take a photo", NotificationManager.Instance.GetComponentsInChildren<TMPro.TMP_Text>(true).First(t => t.name == "QuestLabel").text);
        Assert.Contains(AchievementManager.Instance.GetTodaysAchievements(), a => a.achievementName == "Take a photo");
    }

    [Fact]
    public void TheHandStaysOneCardThroughSavesAndLoads()
    {
        string data = Continue();
        // Two cycles of the pause menu's Save followed by a restart and Continue; card 31 must
        // still number 1, so a card added again on each load would show as 2 or 3.
        for (int load = 0; load < 2; load++)
        {
            Program.Command("press <Keyboard>/escape"); Host.Run(1);
            Program.Command("click Save");
            Restart(data);
            Program.Command("click Continue"); Host.Run(10);
        }
        Assert.Equal(1, CardManager.Instance.GetCardById(31).quantity);
    }

    [Fact]
    public void CoinsAreSpentOnlyWhenTheyCoverThePriceAndEarningsAreTallied()
    {
        TestWorld.Boot();
        Host.Run(2);
        // From 20, a spend of 30 is refused and leaves 20, a spend of 15 leaves 5, and awarding 7
        // makes 12.
        coinFXScript.SetBalance(20);
        Assert.False(coinFXScript.TrySpendCoins(30));
        Assert.True(coinFXScript.TrySpendCoins(15));
        coinFXScript.AwardCoins(7);
        Assert.Equal(12, coinFXScript.Balance);
        // Only the award enters the day's coins tally (7); neither SetBalance nor the spend moves
        // it.
        Assert.Equal(7, DailyActivityRecap.Read().entries.Single(e => e.key == "coins").count);
    }

    static void Restart(string data)
    {
        // After Host.Reset, the data directory from the first boot is handed on through
        // UNITY_STANDIN_DATA, so the new launch reads what the last one saved.
        Host.Reset();
        System.Environment.SetEnvironmentVariable("UNITY_STANDIN_DATA", data);
        Scenes.RegisterAll();
        Host.Boot(Scenes.StartMenu);
    }

    [Fact]
    public void SavesSurviveARestartUnlessTheTutorialNeverStartedOrANewGameBegins()
    {
        // A save still at tutorial phase 0 is wiped at launch: the run starts fresh.
        string data = TestWorld.Boot(Scenes.StartMenu);
        CardenSave.SetInt("CountDollar", 77);
        CardenSave.SaveNow();
        Restart(data);
        Assert.Equal(0, coinFXScript.Balance);

        // Past it, coins and the frame rate chosen in Settings outlast a restart.
        data = Continue(("CountDollar", 77));
        Program.Command("press <Keyboard>/escape"); Host.Run(1);
        Program.Command("click Settings");
        // Choosing 30 applies at once to Application.targetFrameRate; Back and then Save in the
        // pause menu write it to the save.
        Program.Command("click Frame rate 30");
        Assert.Equal(30, Application.targetFrameRate);
        Program.Command("click Back");
        Program.Command("click Save");
        // Both the coins and the frame-rate target are checked at the start menu right after the
        // restart, before any Continue click.
        Restart(data);
        Assert.Equal(77, coinFXScript.Balance);
        Assert.Equal(30, CardenDisplaySettings.Target);

        // A new game wipes them.
        Program.Command("click NewGame");
        Assert.Equal(0, coinFXScript.Balance);
        // NewGame puts the frame-rate target back to 60 and the balance to 0 at once.
        Assert.Equal(60, CardenDisplaySettings.Target);
    }

    [Fact]
    public void EarningIdsAreStableAndUniqueTagsCountOnce()
    {
        TestWorld.Boot();
        var rock = new GameObject("Rock");
        rock.transform.position = new Vector3(1.234f, 0f, -5f);
        // WorldId joins the scene name with the position times 100 as whole numbers: 1.234 gives
        // 123, 0 stays 0 and -5 gives -500.
        Assert.Equal("Main.123_0_-500", CardenEarningEvents.WorldId(rock.transform));
        // Unique is true only the first time a tag is seen in a category, keeps categories apart
        // and refuses an empty tag.
        Assert.True(CardenEarningEvents.Unique("Test", "a"));
        Assert.False(CardenEarningEvents.Unique("Test", "a"));
        Assert.True(CardenEarningEvents.Unique("Other", "a"));
        Assert.False(CardenEarningEvents.Unique("Test", ""));
    }

    [Fact]
    public void TheSeaIsHeardFromTheBeachAndFallsSilentInland()
    {
        // On the beach, facing west, inland.
        Continue(StandingAt(58f, 12f, 270f));
        // The sea source sits at x 62, 4 units east of the player at x 58.
        var sea = GameObject.Find("Sea Ambience").GetComponent<AudioSource>();
        Host.Run(10);
        Assert.True(sea.isPlaying);
        Assert.Equal(62f, sea.transform.position.x, 1);
        // Holds w for at most 600 steps, stopping once the player is at x 45 or less, which takes
        // the player out of the sea's range.
        Program.Command("hold <Keyboard>/w");
        for (int i = 0; i < 600 && playerMovement.Instance.transform.position.x > 45f; i++) Host.Run(1);
        Program.Command("release <Keyboard>/w");
        Host.Run(5);
        // Confirms the walk reached x 45 rather than running out of steps, so the silence comes
        // from the distance.
        Assert.True(playerMovement.Instance.transform.position.x <= 45f);
        Assert.False(sea.isPlaying);
    }

    [Fact]
    public void WaterVolumeBuildsOneTopFacePerColumnOfTiles()
    {
        TestWorld.Boot();
        var go = new GameObject("Water", typeof(MeshFilter));
        var box = new GameObject("Box").transform;
        box.SetParent(go.transform, false);
        box.localPosition = new Vector3(2f, 0f, 2f);
        box.localScale = new Vector3(3f, 2f, 2f);
        var water = go.AddComponent<Bradador.VFX.StylisedWater.WaterVolumeTransforms>();
        // The child box is 3 by 2 in x and z, so its top covers 3 × 2 tiles; at 4 vertices each
        // the mesh holds 24, and the box's height of 2 adds no faces.
        water.Rebuild();
        Assert.Equal(3 * 2 * 4, go.GetComponent<MeshFilter>().sharedMesh.vertexCount);
    }

    [Fact]
    public void SleepingAtTheCampAtNightWakesOnTheNextDay()
    {
        // Late on the first day, with coins earned today, facing the camp's tent.
        Continue(StandingAt(-32f, -12f, 0f), ("WorldCycle.v1", "{\"version\":1,\"day\":1,\"daytime\":false,\"elapsed\":1150,\"dayDuration\":1200,\"nightBlend\":1}"),
            ("DailyActivityRecap.v1", "{\"day\":1,\"entries\":[{\"key\":\"coins\",\"label\":\"Coins\",\"count\":7}]}"));
        // The saved clock stands at night, 1150 into a 1200 day, and the saved tally holds the
        // day's 7 coins, which must load as its single entry.
        Host.Run(200);
        Assert.Single(DailyActivityRecap.Read().entries);
        // The left button at the tent starts sleep, and after 600 steps Space ends it.
        Program.Command("press <Mouse>/leftButton");
        Host.Run(600);
        Assert.True(SleepManager.Instance.isSleeping);
        Program.Command("press <Keyboard>/space");
        Host.Run(600);
        Assert.False(SleepManager.Instance.isSleeping);
        // Waking moves to day 2, marks the completed sleep, empties the tally for the new day,
        // hands back a non-sleep action map and leaves no Camp object.
        Assert.Equal(2, lightingManager.Instance.currentDay);
        Assert.Equal(1, CardenSave.GetInt(SleepManager.CompletedSleepKey));
        Assert.Empty(DailyActivityRecap.Read().entries);
        Assert.NotEqual("SleepMap", ActionMapManager.Instance.actionMap1Name);
        Assert.True(GameObject.Find("Camp") == null);
    }

    [Fact]
    public void AnEatenAppleIsHeardAndItsPopupShowsItsLabelAndExpiresEvenWhilePaused()
    {
        // Hungry, with an apple in the hand.
        Continue((HungerMeter.HungerKey, 10f), (InventoryProgress.SaveKey, "{\"version\":1,\"cards\":[{\"id\":11,\"quantity\":1,\"acquired\":true}]}"));
        // Tab opens the hand, then the right shoulder is pressed up to 12 times until card 11, the
        // apple, is selected.
        Host.Run(300);
        Program.Command("press <Keyboard>/tab"); Host.Run(60);
        for (int i = 0; i < 12 && TestingHand.Instance.CurrentSelectedCard?.idNumber != 11; i++) { Program.Command("press <Gamepad>/rightShoulder"); Host.Run(10); }
        // MailAndRadioTests.Type runs the commands in order and returns what the screen command
        // reports; Enter eats the apple, and the chomp sound shows up there.
        Assert.Contains("Screen: played SoundManager: FoodChomp", MailAndRadioTests.Type("press <Keyboard>/enter", "wait 5", "screen"));
        var notes = NotificationManager.Instance;
        var popup = notes.parentUIObject.GetChild(0);
        // The first popup's fourth child holds the eaten item's label.
        Assert.Equal("Apple", popup.GetChild(3).GetComponent<TMPro.TMP_Text>().text);
        Program.Command("press <Keyboard>/tab"); Host.Run(60);
        Program.Command("press <Keyboard>/escape");
        // Waits the popup's destroyDelay in steps at 60 a second, plus 5, all while paused with
        // timeScale 0; the popup must still be gone, so its lifetime does not follow scaled time.
        Host.Run((int)(notes.destroyDelay * 60f) + 5);
        Assert.True(CardenPauseMenu.IsPaused);
        // popup == null uses UnityEngine.Object equality, under which a destroyed object compares
        // equal to null.
        Assert.True(popup == null);
    }

    [Fact]
    public void RebindingAControlInUseAsksFirstThenSwaps()
    {
        TestWorld.Boot();
        var asset = Scenes.PlayerInput.actions;
        var jump = asset.FindAction("MoveMap/Jump");
        // slot and taken are the first keyboard bindings of Jump and of Sprint, and wanted is the
        // key Sprint holds now.
        int slot = Enumerable.Range(0, jump.bindings.Count).First(i => jump.bindings[i].path.StartsWith("<Keyboard>"));
        string oldPath = jump.bindings[slot].effectivePath;
        var sprint = asset.FindAction("MoveMap/Sprint");
        int taken = Enumerable.Range(0, sprint.bindings.Count).First(i => sprint.bindings[i].path.StartsWith("<Keyboard>"));
        string wanted = sprint.bindings[taken].effectivePath;

        // Escape is refused, a gamepad path is refused for this keyboard slot, and Sprint's key is
        // refused with a message naming Sprint and kept in ConflictingPath.
        Assert.False(ControlBindingSettings.TryApply(asset, jump, slot, "<Keyboard>/escape", out _));
        Assert.False(ControlBindingSettings.TryApply(asset, jump, slot, "<Gamepad>/buttonSouth", out _));
        Assert.False(ControlBindingSettings.TryApply(asset, jump, slot, wanted, out string message));
        Assert.StartsWith("Used by Sprint", message);
        Assert.Equal(wanted, ControlBindingSettings.ConflictingPath);
        // Passing true as the last argument accepts the conflict: Jump takes Sprint's key, and
        // Sprint gets Jump's old one.
        Assert.True(ControlBindingSettings.TryApply(asset, jump, slot, wanted, out _, true));
        Assert.Equal(wanted, jump.bindings[slot].effectivePath);
        Assert.Equal(oldPath, sprint.bindings[taken].effectivePath);
        // For a path that starts with <Keyboard>, Substring(1, 8) is Keyboard, so this checks only
        // that the saved KeyboardMouse profile holds a keyboard path.
        Assert.Contains(wanted.Substring(1, 8), CardenSave.GetString("Controls.Profiles.v2.KeyboardMouse"));
    }

    [Fact]
    public void OutsideTheEditorTheDeveloperMenuStaysOffAndChimesAreOncePerKey()
    {
        TestWorld.Boot();
        Host.Run(2);
        // The backquote key leaves the developer menu hidden and DeveloperMap off in this run.
        Program.Command("press <Keyboard>/backquote"); Host.Run(2);
        Assert.False(Object.FindAnyObjectByType<defaultMapNav>().developerMenu.activeSelf);
        Assert.NotEqual("DeveloperMap", ActionMapManager.Instance.actionMap1Name);
        Assert.Equal("Quest sequence off. Load the Quest sequence save point.", DeveloperQuestSequence.Status);

        var sfx = soundManager.Instance.sfxSource;
        // The same achievement key twice gives one AchievementComplete one-shot; two quest chimes
        // without a key both play, taking the count to 3.
        CardenCompletionSfx.Play(true, "Achievement.v2.a");
        CardenCompletionSfx.Play(true, "Achievement.v2.a");
        Assert.Equal(1, sfx.oneShotCount);
        Assert.Equal("AchievementComplete", sfx.lastOneShotClip.name);
        CardenCompletionSfx.Play(false);
        CardenCompletionSfx.Play(false);
        Assert.Equal(3, sfx.oneShotCount);
        Assert.Equal("QuestComplete", sfx.lastOneShotClip.name);
    }

    [Fact]
    public void PPinsTheLocationSignInViewAndThePinIsSaved()
    {
        TestWorld.Boot();
        // The first boot only finds the sign; Continue then relaunches with the player 2 units
        // south of it at heading 0, which faces +z and so towards the sign.
        var at = Object.FindAnyObjectByType<HelpSign>().transform.position;
        // Two steps south of the sign, facing it, looking down at it.
        Continue(StandingAt(at.x, at.z - 2f, 0f));
        Host.Run(300);
        Program.Command("move <Mouse>/delta 0 -40");
        Host.Run(30);
        Program.Command("press <Keyboard>/p"); Host.Run(2);
        // The pattern looks for a 0 standing alone somewhere after "ids":[ in the saved pins.
        Assert.Matches("\"ids\":\\[.*\\b0\\b", CardenSave.GetString("Map.LocationPins.v1"));
    }

    [Fact]
    public void EnteringAndLeavingABugZoneTellsTheSpawner()
    {
        // In the bug zone in the west of the island, south of its ring of bug spawn points (a bug
        // there stands in the way), facing further west, out of it.
        Continue(StandingAt(-40f, -12f, 270f));
        Host.Run(5);
        var zone = Object.FindAnyObjectByType<ZoneTrigger>();
        // At the start in the zone, the spawner's currentZone is that zone's trigger.
        Assert.Same(zone, BugSpawnManager.Instance.currentZone);
        Program.Command("hold <Keyboard>/w");
        // Stopped with its centre just past the zone's west edge (x -55) but its body still in it,
        // the player stays in the zone.
        for (int i = 0; i < 900 && playerMovement.Instance.transform.position.x > -54.75f; i++) Host.Run(1);
        Program.Command("release <Keyboard>/w");
        // Checked on each of 60 steps, so the zone must not be dropped for even one frame while
        // the body overlaps its edge.
        for (int i = 0; i < 60; i++) { Host.Run(1); Assert.Same(zone, BugSpawnManager.Instance.currentZone); }
        Program.Command("hold <Keyboard>/w");
        // Walking on to x -60 or less, 5 units past the edge, leaves the zone within 30 steps.
        for (int i = 0; i < 900 && playerMovement.Instance.transform.position.x > -60f; i++) Host.Run(1);
        Program.Command("release <Keyboard>/w");
        Host.Run(30);
        Assert.Null(BugSpawnManager.Instance.currentZone);
    }

    [Fact]
    public void ASecondMainCameraInMainIsSwitchedOff()
    {
        TestWorld.Boot();
        var duplicate = new GameObject("Main Camera") { tag = "MainCamera" };
        var camera = duplicate.AddComponent<Camera>();
        var brain = duplicate.AddComponent<Unity.Cinemachine.CinemachineBrain>();
        var listener = duplicate.AddComponent<AudioListener>();
        // SuppressDuplicates, called on the guard of the scene's own main camera, turns off the
        // extra camera, its CinemachineBrain and its AudioListener, while the scene's camera stays
        // on.
        Scenes.MainCamera.GetComponent<MainCameraOutputGuard>().SuppressDuplicates();
        Assert.False(camera.enabled || brain.enabled || listener.enabled);
        Assert.True(Scenes.MainCamera.enabled);
    }

    // The captions of the control prompt pills shown at the bottom of the screen.
    static string Prompts() => string.Join(" | ", Object.FindObjectsByType<LiveControlPrompt>(FindObjectsSortMode.None)
        .Where(p => p.isActiveAndEnabled).Select(p => p.GetComponent<TMPro.TMP_Text>().text));

    [Fact]
    public void TabOpensTheInventoryHandOnceTheHandIsUnlockedAndClosesItAgainAndThePromptPillsFollowIt()
    {
        // A new game's hand is still locked.
        TestWorld.Boot();
        Host.Run(2);
        // With the hand still locked, Tab leaves it Closed even after 60 steps.
        Program.Command("press <Keyboard>/tab"); Host.Run(60);
        Assert.Equal(TestingHand.HandState.Closed, TestingHand.Instance.CurrentState);

        // With a save from the Continue helper, the hand is unlocked and the move and tool prompts
        // are shown.
        Continue();
        Host.Run(200);
        Assert.Contains("JUMP - (Space)", Prompts());
        Assert.Contains("USE TOOL - (Left Button)", Prompts());
        // Opening the hand switches to UtilityHandMap, counts as an open menu and swaps the
        // movement prompts for hand prompts.
        Program.Command("press <Keyboard>/tab"); Host.Run(60);
        Assert.Equal(TestingHand.HandState.InventoryOpen, TestingHand.Instance.CurrentState);
        Assert.Equal("UtilityHandMap", ActionMapManager.Instance.actionMap1Name);
        Assert.True(systemManager.Instance.IsAnyMenuOpen);
        Assert.Contains("NEXT - (Period)", Prompts());
        Assert.Contains("SELECT - (Left Button)", Prompts());
        Assert.DoesNotContain("JUMP", Prompts());
        Program.Command("press <Keyboard>/tab"); Host.Run(60);
        Assert.Equal(TestingHand.HandState.Closed, TestingHand.Instance.CurrentState);
    }

    [Fact]
    public void HungerDrainsWhileWalkingAndIsSaved()
    {
        // Nothing drains before the tutorial is done.
        TestWorld.Boot();
        // The same 1900 held steps as below, so any drain would show here as 99.
        Host.Run(180);
        Program.Command("hold <Keyboard>/w");
        Host.Run(1900);
        Assert.Equal(100f, HungerMeter.Instance.currentHunger);

        // Past it, thirty seconds' walk costs a point, and the meter is saved.
        Continue();
        // 1900 steps is about 31.7 seconds, which passes the thirty-second mark once but not
        // twice.
        Program.Command("hold <Keyboard>/w");
        Host.Run(1900);
        Program.Command("release <Keyboard>/w");
        Assert.Equal(99f, HungerMeter.Instance.currentHunger);
        Assert.Equal(99f, CardenSave.GetFloat(HungerMeter.HungerKey));
    }

    [Fact]
    public void TheGrillTimerRunsItsLengthOrFasterWhenSpedUpAndChimesOnce()
    {
        TestWorld.Boot();
        var grill = Object.Instantiate(ToolSystem.Instance.BBQPrefabSpawn).GetComponent<BBQSlider>();
        grill.mainDuration = 2f;
        // The speed-up asked for before StartBBQCookTimer is not in effect afterwards: at 4× the 2
        // second timer would end within 30 steps, yet it is still running after 60.
        grill.SpeedUpMainTimer(4f);
        grill.StartBBQCookTimer();
        Host.Run(60);
        Assert.True(grill.isRunning);
        Assert.False(grill.TimerComplete);
        // Sped up four times, the last second takes a quarter of it.
        grill.SpeedUpMainTimer(4f);
        // One second is left after 60 steps; at 4× it needs 15 steps, which fits inside the 20
        // given.
        Host.Run(20);
        Assert.True(grill.TimerComplete);
        // The finish chime plays exactly once, as SFX076.
        Assert.Equal(1, Playing("SFX076"));
        // Closing the grill stops the timer and clears its finished state.
        grill.CloseBBQ();
        Assert.False(grill.isRunning || grill.TimerComplete);
    }

    [Fact]
    public void F8FilmsAlongTheTrolleyRouteAndEscapeGivesTheGameBack()
    {
        TestWorld.Boot();
        Host.Run(2);
        var trolley = Object.FindAnyObjectByType<CardenFilmingTrolley>();
        // InputDriver.Press sends the key directly. F8 starts filming from the trolley, which
        // turns the main camera off and puts the trolley's distance between 4 and 6.
        InputDriver.Press("<Keyboard>/f8"); Host.Run(60);
        Assert.True(trolley.IsFilming);
        Assert.False(Scenes.MainCamera.enabled);
        Assert.InRange(trolley.distance, 4f, 6f);
        // Escape ends filming, turns the trolley's output camera off and gives the view back to
        // the main camera.
        InputDriver.Press("<Keyboard>/escape"); Host.Run(1);
        Assert.False(trolley.IsFilming);
        Assert.True(Scenes.MainCamera.enabled);
        Assert.False(trolley.outputCamera.enabled);
    }

    [Fact]
    public void RainLeavesSavedPuddlesOnTheGroundThatDryOutAfterARainFreeDay()
    {
        TestWorld.Boot();
        Host.Run(5);
        var puddles = GroundRainPuddles.Instance;
        // One Advance with the first argument true brings the wetness to 0.5 and writes it to the
        // save at once.
        puddles.Advance(true, 1, true, 0.2f, 60f);
        Assert.Equal(0.5f, puddles.Wetness, 3);
        Assert.Contains("\"wetness\":0.5", CardenSave.GetString(GroundRainPuddles.SaveKey, ""));
        // RefreshSurface lays out at least one puddle patch for that wetness.
        puddles.RefreshSurface();
        Assert.True(puddles.PatchCount > 0);
        // With the first argument false, a call still on day 1 keeps 0.5, and the first call on
        // day 2 dries it to 0.
        puddles.Advance(false, 1, true, 0.9f, 1f);
        Assert.Equal(0.5f, puddles.Wetness, 3);
        puddles.Advance(false, 2, true, 0.56f, 1f);
        Assert.Equal(0f, puddles.Wetness);
    }

    [Fact]
    public void TheBoatHumsWhileItSailsAndTheNearestTreeIsVoiced()
    {
        // A new game sails to the island: the motor hums on the way and falls silent at the beach.
        TestWorld.Boot(Scenes.StartMenu);
        // The first 8 commands of the opening voyage leave the player at sea with the motor
        // humming; the rest reach the beach, where the hum stops.
        var voyage = OpeningTests.NewGameToCecil;
        for (int i = 0; i < 8; i++) Program.Command(voyage[i]);
        var hum = Object.FindAnyObjectByType<CardenBoatMotorAudio>().GetComponent<AudioSource>();
        Assert.True(hum.isPlaying);
        Assert.Equal("BoatMotorHum", hum.clip.name);
        for (int i = 8; i < voyage.Length; i++) Program.Command(voyage[i]);
        Assert.False(hum.isPlaying);

        // Standing by the trees west of the pond, one of them rustles.
        Continue(StandingAt(7f, 1f, 0f));
        Host.Run(180);
        // The voice is the AudioSource under the scene's CardenNearbyTreeAudio; its position is
        // expected at (9, 1.5, 4), 2 east and 3 north of the player standing at x 7, z 1.
        var voice = Object.FindAnyObjectByType<CardenNearbyTreeAudio>().GetComponentInChildren<AudioSource>();
        // The short rustle has played from the nearest tree.
        Assert.Equal("NearbyTreeWind", voice.clip.name);
        Assert.Equal(new Vector3(9f, 1.5f, 4f), voice.transform.position);
    }

}
