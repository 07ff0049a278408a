using System.Linq;
using GameStart;
using TMPro;
using UnityEngine;
using UnityStandIn;
using Xunit;

// The nature part, by typed input on a continued save: the field guide's pages and settings, and
// the camera's photos with the gallery viewer.
public class NatureTests
{
    static void Type(params string[] lines) { foreach (string line in lines) Program.Command(line); }

    // Continues a game saved past the opening (every first-use explanation seen) on a clear day,
    // standing south of the pond (or where given, or in HQ3's room), with the rod (of the given
    // durability), the net and any more cards in the inventory and the given saved master volume, as
    // play wrote them.
    static void ContinueSavedGame(int masterVolume = 10, int rodDurability = 3, string at = "\"x\":3,\"y\":1,\"z\":-5", float yaw = 0f, bool inHQ3 = false, string more = "")
    {
        string data = TestWorld.Boot(Scenes.StartMenu);
        CardenSave.SetInt(NewGameLetterCinematic.CompletedKey, 1);
        CardenSave.SetInt(TutorialResumeProgress.PhaseKey, 2);
        CardenSave.SetInt(TutorialDialogueManager.LearningKey, 8191);
        CardenSave.SetInt("MasterVolume", masterVolume);
        CardenSave.SetString(PlayerLocationProgress.SaveKey, "{\"version\":1,\"scene\":\"Assets/Scenes/Main.unity\",\"position\":{" + at +
            "},\"rotation\":{\"x\":0,\"y\":" + yaw + ",\"z\":0}}");
        CardenSave.SetString("WorldCycle.v1", "{\"version\":1,\"day\":1,\"daytime\":true,\"elapsed\":10,\"dayDuration\":600,\"weather\":0}");
        CardenSave.SetString(InventoryProgress.SaveKey, "{\"version\":1,\"cards\":[{\"id\":35,\"quantity\":1,\"durability\":" +
            rodDurability + ",\"acquired\":true},{\"id\":88,\"quantity\":1,\"durability\":10,\"acquired\":true}" + more + "]}");
        // Photos pin on HQ3's walls: HQ at stage 3, the player in its room.
        if (inHQ3)
        {
            CardenSave.SetInt("Upgrades.HQ.Level", 2);
            CardenSave.SetString(PlayerLocationProgress.SaveKey, "{\"version\":1,\"scene\":\"Assets/Scenes/Main.unity\",\"position\":{\"x\":-60,\"y\":1.05,\"z\":-60}}");
        }
        CardenSave.SaveNow();
        Host.Reset();
        System.Environment.SetEnvironmentVariable("UNITY_STANDIN_DATA", data);
        Scenes.RegisterAll();
        Host.Boot(Scenes.StartMenu);
        Type("click Continue", "wait 300");
    }

    static FieldGuideNav Guide => FieldGuideNav.Instance;

    // Opens the hand (tab), steps to the card with the given id and plays it.
    internal static void PlayCard(int id)
    {
        Type("press <Keyboard>/tab", "wait 60");
        for (int i = 0; i < 6 && TestingHand.Instance.CurrentSelectedCard?.idNumber != id; i++) Type("press <Gamepad>/rightShoulder", "wait 10");
        Type("press <Keyboard>/enter", "wait 60");
    }

    [Fact]
    public void TheRodCastsOntoTheGroundForFreeThenCatchesAndRevealsFishUntilItBreaks()
    {
        ContinueSavedGame(rodDurability: 4, more: ",{\"id\":34,\"quantity\":1,\"acquired\":true},{\"id\":10,\"quantity\":4,\"acquired\":true}");
        var fishing = FishingManager.Instance;
        PlayCard(35);
        Assert.Equal(FishingManager.FishingState.Equipped, fishing.CurrentState);
        var rod = CardManager.Instance.GetCardById(35);

        // A tap casts short: the bobber lands on the ground, the cast ends and costs nothing.
        Type("hold <Mouse>/leftButton", "wait 1", "release <Mouse>/leftButton", "wait 120");
        Assert.Equal(FishingManager.FishingState.Equipped, fishing.CurrentState);
        Assert.Equal(4, rod.durability);

        // Each held cast reaches the pond and costs a point; a hooked fish may still slip the line
        // (one in ten), so the casts go on until the rod's last point is spent.
        int casts = 0, catches = 0;
        while (rod.quantity > 0 && casts < 4)
        {
            Type("hold <Mouse>/leftButton", "wait 37", "release <Mouse>/leftButton");
            for (int i = 0; i < 300 && fishing.CurrentState == FishingManager.FishingState.Casting; i++) Type("wait 1");
            Assert.Equal(FishingManager.FishingState.Waiting, fishing.CurrentState);
            Assert.Equal(4 - ++casts, rod.durability);
            // The fish nibbles, then the reel meter opens; quick taps fill it faster than it drains.
            for (int i = 0; i < 1500 && !fishing.canReelFish; i++) Type("wait 1");
            for (int i = 0; i < 40 && fishing.CurrentState is FishingManager.FishingState.Nibbling or FishingManager.FishingState.Reeling; i++)
                Type("press <Mouse>/leftButton", "wait 5");
            if (fishing.CurrentState != FishingManager.FishingState.Caught) { Type("wait 120"); continue; }
            Assert.True(fishing.FishRevealMenu.activeSelf);

            // A click reveals the catch (named and counted, a raw fish card), the next one dismisses it.
            Type("press <Mouse>/leftButton", "wait 30");
            catches++;
            Assert.Equal("Bluegill", fishing.catchCatalog.fishNameLabel.text);
            Assert.Equal(catches.ToString(), fishing.catchCatalog.timesCaughtLabel.text);
            Assert.Equal(catches, CardManager.Instance.GetCardById(36).quantity);
            Assert.Equal(catches, CardenSave.GetInt("FieldGuide.v1.Fish.1.Count"));
            Type("press <Mouse>/leftButton", "wait 120");
        }
        Assert.True(catches >= 2);
        // The last cast spent the rod's last point: it breaks and the hand comes back.
        Assert.Equal(0, rod.quantity);
        Assert.Equal(ToolSystem.ToolType.Hand, ToolSystem.Instance.currentTool);

        // A new rod is crafted from four bamboo at the craft table, placed ahead (Tools, the rod's recipe, craft).
        PlayCard(34);
        Type("press <Mouse>/leftButton", "wait 120", "move <Mouse>/delta 0 -30", "wait 10", "press <Mouse>/leftButton", "wait 120");
        for (int i = 0; i < 6 && craftingTable.Instance.BrowserLevel == craftingTable.CraftBrowserLevel.Categories; i++) Type("press <Keyboard>/enter", "wait 60");
        for (int i = 0; i < 6 && craftingTable.Instance.PreviewRecipe?.result.idNumber != 35; i++) Type("press <Keyboard>/d", "wait 30");
        Type("press <Keyboard>/enter", "wait 60", "press <Keyboard>/enter", "wait 60");
        Assert.Equal(1, rod.quantity);
        Assert.Equal(0, CardManager.Instance.GetCardById(10).quantity);
    }

    static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

    // Turns the view (mouse movement, a degree a unit) toward a point, only sideways when told.
    static void LookAt(Vector3 point, bool level = false)
    {
        Transform view = Camera.main.transform;
        Vector3 to = point - view.position;
        float yaw = Vector3.SignedAngle(Flat(view.forward), Flat(to), Vector3.up);
        float pitch = level ? 0f : (float)((System.Math.Asin(to.normalized.y) - System.Math.Asin(view.forward.y)) * 180 / System.Math.PI);
        Type(string.Format(System.Globalization.CultureInfo.InvariantCulture, "move <Mouse>/delta {0} {1}", yaw, pitch), "wait 5");
    }

    /// With the net out, tries (twenty times at most) until done: turns to the nearest bug (of those
    /// wanted), creeps (crouched) under it, aims and swings.
    internal static void SwingAtBugs(System.Func<bool> done, System.Func<BugReactionLogic, bool> wanted = null)
    {
        for (int attempt = 0; attempt < 20 && !done(); attempt++)
        {
            for (int j = 0; j < 10 && DialogueManager.Instance.IsDialogueActive; j++) Type("press <Keyboard>/enter", "wait 150");
            var bug = Object.FindObjectsByType<BugReactionLogic>(FindObjectsSortMode.None).Where(b => wanted == null || wanted(b))
                .OrderBy(b => Vector3.Distance(b.transform.position, Camera.main.transform.position)).FirstOrDefault();
            if (bug == null) { Type("wait 120"); continue; }
            LookAt(bug.transform.position, level: true);
            Type("hold <Keyboard>/c", "hold <Keyboard>/w");
            for (int i = 0; i < 300 && bug != null && Vector3.Distance(Flat(playerMovement.Instance.transform.position), Flat(bug.transform.position)) > 1.5f; i++)
                Type("wait 1");
            Type("release <Keyboard>/w", "wait 5");
            if (bug != null) LookAt(bug.GetComponent<Collider>().bounds.center);
            Type("press <Mouse>/leftButton", "wait 60", "release <Keyboard>/c", "wait 30");
        }
    }

    [Fact]
    public void TheNetCatchesTwoOfTheMeadowsBugs()
    {
        // At the meadow's edge, facing west into it: entering it sets its bugs about.
        ContinueSavedGame(at: "\"x\":-30,\"y\":1,\"z\":0", yaw: 270f);
        PlayCard(88);
        Assert.Equal(ToolSystem.ToolType.Net, ToolSystem.Instance.currentTool);
        int Caught() => FieldGuideProgress.BugCatchCount(1) + FieldGuideProgress.BugCatchCount(2) + FieldGuideProgress.BugCatchCount(3);
        SwingAtBugs(() => Caught() >= 2);
        Assert.Equal(2, Caught());
        // Each catch wears the net by one.
        Assert.Equal(8, CardManager.Instance.GetCardById(88).durability);
    }

    [Fact]
    public void LiftingTheBushRockByHandTurnsUpABugOrNothing()
    {
        // Just east of the bush rock west of the meadow, the hand out, looking down at it.
        ContinueSavedGame(at: "\"x\":-56.5,\"y\":1,\"z\":5");
        var rock = GameObject.Find("Bush Rock");
        LookAt(rock.GetComponent<Collider>().bounds.center);
        Type("press <Mouse>/leftButton", "wait 60");
        Assert.True(rock.GetComponentInChildren<Animator>().GetCurrentAnimatorStateInfo(0).IsName("RockLiftCycle"));
        // Under it a bug came out, or the empty lift left its poof: one or the other.
        bool bug = Object.FindObjectsByType<BugReactionLogic>(FindObjectsSortMode.None).Any(b => Vector3.Distance(Flat(b.transform.position), Flat(rock.transform.position)) < 2f);
        Assert.NotEqual(bug, GameObject.Find("No Bug Poof(Clone)") != null);
        // Lifted until a bug comes out; the net taken out and put away (Q) during the cooldown
        // still lets the cooldown end.
        for (int lift = 0; lift < 20 && ToolSystem.Instance.canSpawnRockBug; lift++) Type("press <Mouse>/leftButton", "wait 120");
        Assert.False(ToolSystem.Instance.canSpawnRockBug);
        PlayCard(88);
        Type("press <Keyboard>/q", "wait 700");
        Assert.True(ToolSystem.Instance.canSpawnRockBug);
    }

    // Opens the guide (key 1) and picks the contents entry at the given index.
    static void OpenFromContents(int entry)
    {
        Type("press <Keyboard>/1", "wait 90");
        for (int i = 0; i < entry; i++) Type("press <Keyboard>/d", "wait 5");
        Type("press <Keyboard>/enter", "wait 90");
    }

    [Fact]
    public void EachFieldGuidePageOpensFromItsContentsEntry()
    {
        ContinueSavedGame();
        var pages = new[] { GuidebookSection.Quests, GuidebookSection.Recipes, GuidebookSection.CardVault,
            GuidebookSection.Gallery, GuidebookSection.Editor, GuidebookSection.Settings };
        Type("press <Keyboard>/1", "wait 90");
        for (int entry = 0; entry < pages.Length; entry++)
        {
            for (int i = 0; i < entry; i++) Type("press <Keyboard>/d", "wait 5");
            Type("press <Keyboard>/enter", "wait 90");
            Assert.Equal(pages[entry], Guide.spreadBook.Current);
            if (pages[entry] == GuidebookSection.Quests)
            {
                // The story's open quest is listed and detailed with its giver.
                Assert.Equal("Build the dock", Guide.questDetailsScript.QuestNameLabel.text);
                Assert.Equal("Cecil", Guide.questGiverLabel.text);
            }
            if (pages[entry] == GuidebookSection.CardVault)
            {
                // One sticker per specimen (the meadow's three bugs and the pond's fish), named once caught.
                var names = Guide.spreadBook.Find(GuidebookSection.CardVault).root.GetComponentsInChildren<GuidebookStickerOutline>(true)
                    .Where(o => o.transform.parent.gameObject.activeSelf)
                    .Select(o => o.transform.parent.Find("Name tape").GetComponentInChildren<TMP_Text>(true).text);
                Assert.Equal(new[] { "????", "????", "????", "????" }, names);
            }
            Type("press <Keyboard>/h", "wait 90");
            Assert.Equal(GuidebookSection.Contents, Guide.spreadBook.Current);
        }
    }

    static float Mixer(string parameter)
    {
        soundManager.Instance.audioMixer.GetFloat(parameter, out float value);
        return value;
    }

    [Fact]
    public void SavedVolumesReachTheMixerAtLaunchAndTheMusicPageChangesThem()
    {
        ContinueSavedGame(masterVolume: 7);
        // Step 7 of 10 is a level of 0.7.
        Assert.Equal(20f * Mathf.Log10(0.7f), Mixer("MasterVolume"), 3);
        OpenFromContents(5);
        Type("press <Keyboard>/enter", "wait 60", "press <Keyboard>/d", "wait 5", "press <Keyboard>/enter", "wait 10");
        Assert.Equal(8, CardenSave.GetInt("MasterVolume"));
        Assert.Equal(20f * Mathf.Log10(0.8f), Mixer("MasterVolume"), 3);
        // Back past the first step, the page's last option returns to the settings list.
        Type("press <Keyboard>/a", "wait 5", "press <Keyboard>/a", "wait 5", "press <Keyboard>/enter", "wait 60");
        Assert.Equal(GuidebookSection.Settings, Guide.spreadBook.Current);
    }

    [Fact]
    public void ABindingIsReboundThroughTheGuidesControlsPage()
    {
        ContinueSavedGame();
        OpenFromContents(5);
        Type("press <Keyboard>/d", "wait 5", "press <Keyboard>/enter", "wait 60");
        Assert.Equal(GuidebookSection.Controls, Guide.spreadBook.Current);
        // The third button is the first binding row: exploring's Select on the left mouse button.
        Type("press <Keyboard>/d", "wait 5", "press <Keyboard>/d", "wait 5", "press <Keyboard>/enter", "wait 10");
        Assert.True(ControlBindingSettings.IsListening);
        Type("press <Keyboard>/k", "wait 30");
        Assert.False(ControlBindingSettings.IsListening);
        var select = Scenes.PlayerInput.actions.FindAction("DefaultMap/Select");
        Assert.Equal("<Keyboard>/k", select.bindings[0].effectivePath);
        Assert.Contains(Object.FindAnyObjectByType<GuidebookControlsPage>().GetComponentsInChildren<TMP_Text>(), t => t.name == "Binding Value" && t.text == "K");
    }

    [Fact]
    public void APhotoIsTakenThenTitledPinnedAndDeletedInTheGallery()
    {
        ContinueSavedGame(inHQ3: true);
        var photos = Object.FindAnyObjectByType<PolaroidPhotoManager>();
        Type("press <Keyboard>/2", "wait 120");
        for (int shot = 1; shot <= 2; shot++)
        {
            Type("press <Mouse>/leftButton");
            // The PNG encode runs on a worker thread, which takes wall time the frames don't.
            for (int i = 0; i < 5000 && photos.savedPhotoPaths.Count < shot; i++) Type("wait 1");
            Type("wait 120");
        }
        Assert.Equal(2, System.IO.Directory.GetFiles(System.IO.Path.Combine(CardenSave.PersistentDataPath, "SavedPhotos")).Length);
        // The roll loses one of its five shots per photo.
        Assert.Equal(3, CardenSave.GetInt("Camera.RollShots.v1", 5));

        // The gallery (key g) opens the first photo over a blurred copy of the screen; taps develop it.
        Type("press <Keyboard>/g", "wait 120", "press <Keyboard>/enter", "wait 60");
        Assert.True(Guide.isViewingPhoto);
        Assert.NotNull(GameObject.Find("Photo Focus Backdrop"));
        string first = photos.GalleryPhotoPaths[0];
        var development = Guide.PhotographyLogicScript.EnlargedPhoto.GetComponent<PhotoDevelopmentView>();
        for (int i = 0; i < 30 && development.IsDeveloping; i++) Type("press <Keyboard>/enter", "wait 20");
        Assert.True(photos.IsPhotoDeveloped(first));

        // Title (the action right of Close): typed, saved, and written on the caption.
        Type("press <Keyboard>/d", "wait 5", "press <Keyboard>/enter", "wait 30", "type Pond at dawn", "click Save", "wait 10");
        Assert.Equal("Pond at dawn", photos.GetPhotoTitle(first));
        Assert.Contains(Guide.PhotographyLogicScript.galleryPhotoHUD.GetComponentsInChildren<TMP_Text>(), t => t.name == "Photo Caption" && t.text == "Pond at dawn");

        // Pin (next action): the wall first offered (the left) takes it, and it leaves the gallery.
        Type("press <Keyboard>/d", "wait 5", "press <Keyboard>/enter", "wait 30", "press <Keyboard>/enter", "wait 30");
        Assert.Equal(first, CardenSave.GetString(HQWallPhotoDisplay.LeftKey, ""));
        Assert.DoesNotContain(first, photos.GalleryPhotoPaths);

        // The other photo opens grey, its reveal reset, and develops with its own taps.
        Type("press <Keyboard>/enter", "wait 60");
        Assert.True(development.IsDeveloping);
        Assert.Equal(0f, development.Reveal);
        for (int i = 0; i < 30 && development.IsDeveloping; i++) Type("press <Keyboard>/enter", "wait 20");
        Assert.True(photos.IsPhotoDeveloped(photos.GalleryPhotoPaths[0]));

        // Delete (left of Close) on it asks once, then removes it and its file.
        Type("press <Keyboard>/a", "wait 5", "press <Keyboard>/enter", "wait 30");
        Assert.True(Guide.trashConfirmHUD.activeSelf);
        Type("press <Keyboard>/enter", "wait 120");
        Assert.Empty(photos.GalleryPhotoPaths);
        Assert.Single(System.IO.Directory.GetFiles(System.IO.Path.Combine(CardenSave.PersistentDataPath, "SavedPhotos")));
        Assert.Null(GameObject.Find("Photo Focus Backdrop"));
    }

    [Fact]
    public void TheStickerCutLineSurroundsTheArtworkWithADashedOutline()
    {
        TestWorld.Boot();
        var outline = new GameObject("Cut line", typeof(RectTransform)).AddComponent<GuidebookStickerOutline>();
        var texture = new Texture2D(10, 10);
        var sprite = Sprite.Create(texture, new Rect(0, 0, 10, 10), new Vector2(0.5f, 0.5f), 1f);
        var art = outline.SetArtwork(new[] { sprite }, new[] { Matrix4x4.identity }, new Vector2(20f, 0f));
        // The hull of a square sprite is its four corners, pushed out past them.
        Assert.Equal(4, art.points.Length);
        Assert.All(art.points, p => Assert.True(Mathf.Abs(p.x - 20f) > 5f && Mathf.Abs(p.y) > 5f));
    }
}
