using System.Linq;
using GameStart;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityStandIn;
using Xunit;

// The home part: the camp/HQ editor, its views and layouts, the HQ upgrade terminal, and the photos
// on HQ3's walls and in its frames.
public class HomeTests
{
    const string CampKey = "EDITOR_SAVE_PlayerBaseEditorZone";

    // Continues a saved game into Main, its progress written first under the game's own keys.
    static void Continue(System.Action save)
    {
        TestWorld.Boot(Scenes.StartMenu);
        CardenSave.SetInt(NewGameLetterCinematic.CompletedKey, 1);
        CardenSave.SetInt(TutorialResumeProgress.PhaseKey, 2);
        CardenSave.SetInt(TutorialDialogueManager.LearningKey, 8191);
        save();
        SceneManager.LoadScene(Scenes.StartMenu); Host.Run(2);
        Program.Command("click Continue");
        Host.Run(300);
    }

    static string Inventory(params (int id, int quantity)[] cards) => "{\"version\":1,\"cards\":[" +
        string.Join(",", cards.Select(c => $"{{\"id\":{c.id},\"quantity\":{c.quantity},\"acquired\":true}}")) + "]}";

    // Where the player stood, facing north.
    static string Standing(float x, float z) =>
        $"{{\"version\":1,\"scene\":\"Assets/Scenes/Main.unity\",\"position\":{{\"x\":{x},\"y\":1.05,\"z\":{z}}}}}";

    // HQ at stage 3 with the editor handed over, the player in its room facing the back wall.
    static void InHQ3()
    {
        CardenSave.SetInt("Upgrades.HQ.Level", 2);
        CardenSave.SetInt(WorldEditorProgression.HomePlotKey, 1);
        CardenSave.SetInt(WorldEditorProgression.EditorKey, 1);
        CardenSave.SetString(PlayerLocationProgress.SaveKey, Standing(-60f, -60f));
    }

    // A photo the camera saved and the gallery developed, as their files hold it.
    static string DevelopedPhoto()
    {
        string folder = System.IO.Path.Combine(CardenSave.PersistentDataPath, "SavedPhotos");
        System.IO.Directory.CreateDirectory(folder);
        string photo = System.IO.Path.Combine(folder, "photo_1.png");
        System.IO.File.WriteAllBytes(photo, new Texture2D(4, 3).EncodeToPNG());
        var paths = new System.Collections.Generic.List<string> { photo };
        System.IO.File.WriteAllText(System.IO.Path.Combine(CardenSave.PersistentDataPath, "photoPaths.json"),
            JsonUtility.ToJson(new PolaroidPhotoManager.StringListWrapper { version = 3, list = paths, developed = paths }));
        return photo;
    }

    // Typed presses, a key name or a full control path each.
    static void Keys(string keys)
    {
        foreach (string key in keys.Split(' '))
        {
            Program.Command("press " + (key.StartsWith("<") ? key : "<Keyboard>/" + key));
            Host.Run(30);
        }
    }

    static void Hold(string control)
    {
        Program.Command("hold " + control); Host.Run(120);
        Program.Command("release " + control); Host.Run(20);
    }

    static ZoneEditor Zone(HomeEditorManager editor, string id) => editor.allZones.First(z => z.zoneID == id);

    [Fact]
    public void TheCampEditorPlacesUndoesRedoesRefusesAnOverlapAndDeletes()
    {
        // The suitcase's keepsakes, unpacked in the opening, come back as editor cards on load.
        Continue(() =>
        {
            CardenSave.SetInt(WorldEditorProgression.HomePlotKey, 1);
            CardenSave.SetInt(WorldEditorProgression.EditorKey, 1);
            CardenSave.SetString(InventoryProgress.SaveKey, Inventory((95, 1)));
            CardenSave.SetString(PlayerLocationProgress.SaveKey, Standing(-10f, -12f));
        });
        var camp = Zone(HomeEditorManager.Instance, "PlayerBaseEditorZone");
        var console = CardManager.Instance.GetCardById(105);
        Assert.Equal(1, console.quantity);
        // The guide's Editor entry lists the camp; choosing it and its mode opens its editor. The
        // hand's second card, after the clothing line, is the game system.
        Keys("1 d d d d enter"); Host.Run(60);
        Keys("enter enter"); Host.Run(180);
        Keys("tab"); Host.Run(60);
        Keys("d enter"); Host.Run(60);
        Keys("enter");
        var item = Assert.Single(camp.placedObjects);
        Assert.Equal(0, console.quantity);
        Assert.Contains("\"cardID\":105", CardenSave.GetString(CampKey));

        // The clothing line (back one card) spawns on it: its shell turns red and placing it is refused.
        Keys("tab"); Host.Run(60);
        Keys("a enter"); Host.Run(60);
        var shell = HomeEditorManager.Instance.EditingObject.GetComponentInChildren<PlacementProximity>();
        Assert.True(shell.IsOverlapping);
        Assert.Equal(new Color(1, 0, 0, 0.4f), shell.GetComponent<Renderer>().material.color);
        Keys("enter");
        Assert.Single(camp.placedObjects);
        Keys("escape");

        // A click picks it up and a walk moves it; undo puts it back, redo moves it again.
        Vector3 placedAt = item.transform.position;
        Keys("enter");
        Program.Command("hold <Keyboard>/d"); Host.Run(40); Program.Command("release <Keyboard>/d"); Host.Run(5);
        Keys("enter");
        Vector3 movedTo = item.transform.position;
        Assert.True(movedTo.x > placedAt.x + 1f);
        Program.Command("hold <Keyboard>/leftCtrl");
        Keys("z");
        Assert.Equal(placedAt.x, item.transform.position.x, 3);
        Keys("y");
        Program.Command("release <Keyboard>/leftCtrl");
        Assert.Equal(movedTo.x, item.transform.position.x, 3);

        // Held a second, it offers colours: red is saved with it.
        Hold("<Keyboard>/enter");
        Keys("enter");
        Assert.Contains("\"hasTint\":true", CardenSave.GetString(CampKey));

        // Delete held for a second asks on a note; Confirm returns the keepsake to its card.
        Hold("<Keyboard>/x");
        Assert.True(HomeEditorManager.Instance.DeleteConfirmationPending);
        Keys("a enter");
        Assert.False(item.activeSelf);
        Assert.Empty(camp.placedObjects);
        Assert.Equal(1, console.quantity);
    }

    [Fact]
    public void AStorageChestBoughtOnTheBoatIsPlacedAtCampAndKeepsWhatIsPutInIt()
    {
        // The chest card, opened from its pack, and a few logs; the player stands at camp.
        Continue(() =>
        {
            CardenSave.SetInt(WorldEditorProgression.HomePlotKey, 1);
            CardenSave.SetInt(WorldEditorProgression.EditorKey, 1);
            CardenSave.SetString(InventoryProgress.SaveKey, Inventory((101, 1), (2, 3)));
            CardenSave.SetString(PlayerLocationProgress.SaveKey, Standing(-10f, -12f));
        });
        var camp = Zone(HomeEditorManager.Instance, "PlayerBaseEditorZone");
        // The camp's editor, the chest card, placed.
        Keys("1 d d d d enter"); Host.Run(60);
        Keys("enter enter"); Host.Run(180);
        Keys("tab"); Host.Run(60);
        Keys("enter"); Host.Run(60);
        Keys("enter");
        var chest = Assert.Single(camp.placedObjects).GetComponent<CardStorageBox>();
        Assert.Equal(0, CardManager.Instance.GetCardById(101).quantity);
        Assert.Contains("\"cardID\":101", CardenSave.GetString(CampKey));
        Keys("escape"); Host.Run(120);
        Assert.False(HomeEditorManager.Instance.isEditorOpen);
        // Walked up to, it opens: its first shelf takes one of the three logs (the stack asks how
        // many), which it keeps under its own key.
        TestWorld.AimAt(chest.transform.position);
        Program.Command("hold <Keyboard>/w"); Host.Run(60);
        Program.Command("release <Keyboard>/w"); Host.Run(20);
        TestWorld.AimAt(chest.GetComponent<CardStorageLid>().BodyBounds.center);
        Keys("<Mouse>/leftButton"); Host.Run(30);
        Assert.Equal(chest, CardStorageBox.Active);
        Keys("enter"); Host.Run(60);
        for (int i = 0; i < 12 && TestingHand.Instance.CurrentSelectedCard?.idNumber != 2; i++) Keys("period");
        Keys("enter enter");
        Assert.Equal(2, CardManager.Instance.GetCardById(2).quantity);
        Assert.Contains("{\"cardId\":2,\"count\":1", CardenSave.GetString(chest.saveKey, ""));
        Keys("escape"); Host.Run(120);

        // After a restart the camp's chest stands where it was placed, holding the log.
        SceneManager.LoadScene(Scenes.StartMenu); Host.Run(2);
        Program.Command("click Continue"); Host.Run(300);
        chest = Assert.Single(Zone(HomeEditorManager.Instance, "PlayerBaseEditorZone").placedObjects).GetComponent<CardStorageBox>();
        Assert.Equal(1, chest.StoredCount(2));
    }

    [Fact]
    public void HQ3ViewsShowOnlyTheWallBeingEdited()
    {
        Continue(InHQ3);
        var editor = HomeEditorManager.Instance;
        var view = Zone(editor, "HQInterior").interiorView;
        Renderer back = view.walls[0], left = view.walls[1], right = view.walls[2];
        Keys("1 d d d d enter"); Host.Run(180);
        Assert.Equal(HomeEditorManager.WallView.Back, editor.ActiveCameraView);
        Assert.True(!back.forceRenderingOff && left.forceRenderingOff && right.forceRenderingOff);
        Keys("rightBracket");
        Assert.Equal(HomeEditorManager.WallView.LowerRight, editor.ActiveCameraView);
        Assert.True(back.forceRenderingOff && !right.forceRenderingOff);
        Keys("f2");
        Assert.Equal(HomeEditorManager.WallView.Room, editor.ActiveCameraView);
        Assert.True(view.walls.All(w => w.forceRenderingOff));
        // The options note takes the pointer while it is open.
        Keys("o");
        Assert.True(editor.OptionsFocused && HQInteriorEditorView.BlocksPointer);
        Keys("o");
        Assert.False(HQInteriorEditorView.BlocksPointer);
        Keys("escape");
        Assert.False(editor.isEditorOpen);
        Assert.True(view.walls.Concat(view.ceiling).All(r => !r.forceRenderingOff));
    }


    [Fact]
    public void CecilsFundingTalkShowsTheTerminalWhichBuildsLevelOneAndRefusesCoinsThePlayerIsShortOf()
    {
        // The dock is built and the first purchase talked over with the captain; the player comes
        // to HQ, where Cecil waits, with a dozen logs and coal and fifty coins.
        Continue(() =>
        {
            CardenSave.SetInt("Upgrades.Dock.Level", 2);
            CardenSave.SetInt(GuidedIslandProgression.Prefix + "Purchased", 1);
            CardenSave.SetInt(GuidedIslandProgression.Prefix + "CaptainTransition", 1);
            CardenSave.SetInt("Story.Cecil.FirstSleepHomeCall.Delivered", 1);
            CardenSave.SetInt("CountDollar", 50);
            CardenSave.SetString(InventoryProgress.SaveKey, Inventory((2, 12), (12, 12)));
            CardenSave.SetString(PlayerLocationProgress.SaveKey, Standing(-60f, -70.5f));
        });
        var terminal = Object.FindAnyObjectByType<HQUpgradeTerminal>(FindObjectsInactive.Include);
        Assert.False(terminal.gameObject.activeSelf);
        // He greets the player and talks of funding HQ; the terminal is shown as his talk ends.
        for (int i = 0; i < 20 && !DialogueManager.Instance.IsDialogueActive; i++) Host.Run(30);
        Assert.Contains("fund the HQ", DialogueManager.Instance.dialogueText.text);
        Keys("enter"); Host.Run(600);
        Assert.Equal(1, CardenSave.GetInt("Story.Cecil.HQTerminalUnlocked"));
        Assert.True(terminal.gameObject.activeSelf);

        // The first press picks the logs; five fill their pile, and a sixth is refused.
        TestWorld.AimAt(terminal.transform.position + Vector3.up);
        Keys("<Mouse>/leftButton enter enter enter enter enter enter enter");
        Assert.Equal(5, CardenSave.GetInt("Upgrades.HQ.Logs"));
        Assert.Equal(7, CardManager.Instance.GetCardById(2).quantity);
        // Five coal, then a held press on the coins pays the rest: level 1, and the cutscene builds it.
        Keys("enter enter enter enter enter enter enter");
        Hold("<Keyboard>/enter");
        Assert.Equal(1, CardenSave.GetInt("Upgrades.HQ.Level"));
        Assert.True(terminal.IsBuilding);
        Host.Run(1200);
        Assert.True(terminal.level2.activeSelf && !terminal.basic.activeSelf);

        // Opened again on the coins: what the player has left goes in, short of the sixty, and
        // the next press is refused; HQ stays at level 1.
        Keys("<Mouse>/leftButton enter");
        Hold("<Keyboard>/enter");
        int paid = CardenSave.GetInt("Upgrades.HQ.Coins");
        Assert.True(paid > 0 && paid < 60 && coinFXScript.Balance == 0);
        Keys("enter");
        Assert.Equal(paid, CardenSave.GetInt("Upgrades.HQ.Coins"));
        Assert.Equal(1, CardenSave.GetInt("Upgrades.HQ.Level"));
    }

    [Fact]
    public void TheTerminalBuildsStageThreeFromLevelOneAndIsRemoved()
    {
        // HQ at level 1; the player stands before the terminal with logs, coal and coins.
        Continue(() =>
        {
            CardenSave.SetInt("Story.Cecil.HQTerminalUnlocked", 1);
            CardenSave.SetInt("Upgrades.HQ.Level", 1);
            CardenSave.SetInt("CountDollar", 100);
            CardenSave.SetString(InventoryProgress.SaveKey, Inventory((2, 6), (12, 6)));
            CardenSave.SetString(PlayerLocationProgress.SaveKey, Standing(-60f, -70.5f));
        });
        var terminal = Object.FindAnyObjectByType<HQUpgradeTerminal>();
        var bed = terminal.level3.transform.Find("Bed").gameObject;
        Assert.True(terminal.level2.activeSelf);
        // Five logs, five coal, then a held press on the coins: level 2, and the cutscene builds stage 3.
        Keys("<Mouse>/leftButton enter enter enter enter enter enter enter");
        Keys("enter enter enter enter enter enter enter");
        Hold("<Keyboard>/enter");
        Assert.Equal(2, CardenSave.GetInt("Upgrades.HQ.Level"));
        Assert.True(terminal.IsBuilding && HQTentSleep.IsUpgradeBlocked(bed));
        Host.Run(1200);
        Assert.True(terminal.level3.activeSelf && !terminal.level2.activeSelf);
        Assert.False(HQTentSleep.IsUpgradeBlocked(bed));
        Assert.False(terminal.gameObject.activeSelf);
    }

    [Fact]
    public void APhotoPinnedFromTheGalleryShowsOnTheHQ3WallAtOnce()
    {
        string photo = null;
        Continue(() => { InHQ3(); photo = DevelopedPhoto(); });
        // The guide's gallery, the photo opened, its PLACE IN FRAME action, then the left wall.
        Keys("1 d d d enter enter d d enter enter");
        Assert.Equal(photo, CardenSave.GetString(HQWallPhotoDisplay.LeftKey));
        Assert.True(HQWallPhotoDisplay.Instance.photographs[0].enabled);
        Assert.NotNull(HQWallPhotoDisplay.Instance.photographs[0].sprite);
    }

    [Fact]
    public void APhotoChosenForAPlacedFrameStaysInItAfterARestart()
    {
        string photo = null;
        Continue(() =>
        {
            InHQ3();
            photo = DevelopedPhoto();
            CardenSave.SetString(InventoryProgress.SaveKey, Inventory((171, 1), (95, 1)));
        });
        // The guide's Editor entry opens HQ3, whose cards leave out the outdoor clothing line;
        // the frame goes on the back wall.
        Keys("1 d d d d enter"); Host.Run(180);
        Keys("tab"); Host.Run(60);
        var offered = TestingHand.Instance.cards.Select(c => c.GetComponent<cardInfo>().cardID.idNumber);
        Assert.Contains(171, offered);
        Assert.DoesNotContain(95, offered);
        Keys("enter"); Host.Run(60);
        Keys("enter");
        var frame = Assert.Single(Zone(HomeEditorManager.Instance, "HQInterior").placedObjects);
        // Its photo action opens the gallery, where the opened photo's PLACE IN FRAME fills it.
        Keys("p"); Host.Run(120);
        Keys("enter d d enter");
        Assert.Equal(photo, frame.GetComponent<PlacedObject>().photoPath);
        Host.Run(120);

        SceneManager.LoadScene(Scenes.StartMenu); Host.Run(2);
        Program.Command("click Continue"); Host.Run(300);
        frame = Assert.Single(Zone(HomeEditorManager.Instance, "HQInterior").placedObjects);
        Assert.Equal(photo, frame.GetComponent<PlacedObject>().photoPath);
        Assert.Contains(frame.GetComponentsInChildren<MeshFilter>(), f => f.name == "Framed photograph");
    }

    [Fact]
    public void EditorAreasOpenWithTheHomePlotAndHQStageThree()
    {
        TestWorld.Boot();
        Assert.False(WorldEditorProgression.IsAreaUnlocked(WorldEditorArea.Home));
        WorldEditorProgression.UnlockHomePlot();
        Assert.True(WorldEditorProgression.IsEditorAvailable);
        Assert.True(WorldEditorProgression.IsAreaUnlocked(WorldEditorArea.Home));
        Assert.False(WorldEditorProgression.IsAreaUnlocked(WorldEditorArea.HQInterior));
        CardenSave.SetInt("Upgrades.HQ.Level", 1);
        Assert.False(WorldEditorProgression.IsUnlocked);
        CardenSave.SetInt("Upgrades.HQ.Level", 2);
        Assert.True(WorldEditorProgression.IsUnlocked);
        Assert.True(WorldEditorProgression.IsAreaUnlocked(WorldEditorArea.HQLeft));
        Assert.False(WorldEditorProgression.IsAreaUnlocked(WorldEditorArea.Unknown));
    }

    [Fact]
    public void AnEditorBushSwapsToItsPickedLookAndBack()
    {
        TestWorld.Boot();
        var bush = new GameObject("Bush") { tag = "Editor-Bush" };
        var whole = new GameObject("Whole"); var picked = new GameObject("Picked");
        new GameObject("Base").transform.SetParent(bush.transform);
        whole.transform.SetParent(bush.transform); picked.transform.SetParent(bush.transform);
        picked.SetActive(false);
        Assert.True(EditorInteractiveManager.Instance.HandleEditorBush(bush));
        Host.Run(1);
        Assert.True(picked.activeSelf && !whole.activeSelf);
        Host.Run(150);
        Assert.True(whole.activeSelf && !picked.activeSelf);
        Assert.False(EditorInteractiveManager.Instance.HandleEditorBush(new GameObject("Rock")));
    }
}
