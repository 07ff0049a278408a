using System.Linq;
using GameStart;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityStandIn;
using Xunit;

// The home part: the camp/HQ editor, its views, layouts, the HQ upgrade terminal and HQ's bed.
public class HomeTests
{
    const string CampKey = "EDITOR_SAVE_PlayerBaseEditorZone";

    static HomeEditorManager Boot()
    {
        TestWorld.Boot();
        Host.Run(30);
        return HomeEditorManager.Instance;
    }

    static Renderer Block(string name, Vector3 position, Vector3 size)
    {
        var renderer = new GameObject(name).AddComponent<MeshRenderer>();
        renderer.transform.position = position;
        renderer.localBounds = new Bounds(Vector3.zero, size);
        return renderer;
    }

    // Continues a saved game into Main, its progress written first under the game's own keys.
    static void Continue(System.Action save)
    {
        TestWorld.Boot(Scenes.StartMenu);
        CardenSave.SetInt(NewGameLetterCinematic.CompletedKey, 1);
        CardenSave.SetInt(TutorialResumeProgress.PhaseKey, 2);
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

    // Opens the camp editor with one clothing line card in hand.
    static (HomeEditorManager editor, ZoneEditor camp, CardID card) OpenCamp()
    {
        var editor = Boot();
        WorldEditorProgression.UnlockHomePlot();
        var card = CardManager.Instance.GetCardById(95);
        card.SetQuantity(1);
        var camp = Zone(editor, "PlayerBaseEditorZone");
        Assert.True(editor.TryEnterAreaFromFieldGuide(camp, out _));
        // The brain reaches the editor camera once its blend ends.
        Host.Run(180);
        return (editor, camp, card);
    }

    static GameObject Place(HomeEditorManager editor, ZoneEditor camp)
    {
        Assert.True(editor.TrySpawnByID(95));
        Host.Run(5);
        InputDriver.Press("<Keyboard>/enter");
        Host.Run(5);
        return camp.placedObjects.Last();
    }

    [Fact]
    public void EditorOpensOnceCecilUnlocksItAndClosesSavingTheLayout()
    {
        var editor = Boot();
        var camp = Zone(editor, "PlayerBaseEditorZone");
        Assert.False(editor.TryEnterAreaFromFieldGuide(camp, out string failure));
        Assert.Equal("Receive your field guide to unlock camp editing.", failure);

        WorldEditorProgression.UnlockHomePlot();
        bool couldMove = playerMovement.Instance.CanMove;
        Assert.True(editor.TryEnterAreaFromFieldGuide(camp, out failure));
        Assert.True(editor.isEditorOpen);
        Assert.False(playerMovement.Instance.CanMove);
        Assert.Equal(HUDLogic.WidgetHUDState.HomeEditor, HUDLogic.Instance.currentWidgetHUD);
        Host.Run(180);
        Assert.Equal(camp.editorCamera.transform.position, Camera.main.transform.position);
        Assert.NotNull(Object.FindAnyObjectByType<HomeEditorControlsHUD>());

        editor.ExitEditor();
        Assert.False(editor.isEditorOpen);
        Assert.Equal(couldMove, playerMovement.Instance.CanMove);
        Assert.True(CardenSave.HasKey(CampKey));
    }

    [Fact]
    public void PlacingACardSpendsItSavesTheLayoutAndUndoesAndRedoes()
    {
        var (editor, camp, card) = OpenCamp();
        var line = Place(editor, camp);
        Assert.Equal(0, card.quantity);
        Assert.True(line.GetComponent<PlacedObject>().isPlaced);
        Assert.Contains("\"cardID\":95", CardenSave.GetString(CampKey));

        Assert.True(editor.UndoEditorAction());
        Assert.Empty(camp.placedObjects);
        Assert.Equal(1, card.quantity);
        Assert.DoesNotContain("\"cardID\":95", CardenSave.GetString(CampKey));
        Assert.True(editor.RedoEditorAction());
        Assert.Single(camp.placedObjects);
        Assert.Equal(0, card.quantity);
    }

    [Fact]
    public void APreviewShellTurnsRedOnlyWhileItOverlapsOtherFurniture()
    {
        var (editor, _, _) = OpenCamp();
        Assert.True(editor.TrySpawnByID(95));
        Host.Run(5);
        var shell = editor.EditingObject.GetComponentInChildren<PlacementProximity>();
        var tint = shell.GetComponent<Renderer>().material;
        // Its own model and collider never count.
        Assert.False(shell.IsOverlapping);

        var crate = new GameObject("Crate").AddComponent<BoxCollider>();
        crate.transform.position = shell.transform.position;
        Host.Run(2);
        Assert.True(shell.IsOverlapping);
        Assert.Equal(new Color(1, 0, 0, 0.4f), tint.color);

        crate.transform.position += new Vector3(0f, 0f, 20f);
        Host.Run(2);
        Assert.False(shell.IsOverlapping);
        Assert.NotEqual(new Color(1, 0, 0, 0.4f), tint.color);
    }

    [Fact]
    public void SpawningIsRefusedWithoutTheCardOrOutsideItsZone()
    {
        var (editor, camp, card) = OpenCamp();
        card.SetQuantity(0);
        Assert.False(editor.TrySpawnByID(95));
        card.SetQuantity(1);
        // The clothing line is outdoor-only, so the HQ3 room refuses it.
        CardenSave.SetInt("Upgrades.HQ.Level", 2);
        Object.FindAnyObjectByType<HQUpgradeTerminal>(FindObjectsInactive.Include).RestoreSavedSceneState();
        Assert.True(editor.SwitchEditorZone(Zone(editor, "HQInterior")));
        Assert.False(editor.TrySpawnByID(95));
        Assert.Equal(1, card.quantity);
    }

    [Fact]
    public void HeldDeleteAsksOnANoteThenReturnsTheItemToTheCards()
    {
        var (editor, camp, card) = OpenCamp();
        var line = Place(editor, camp);
        Assert.Same(line, editor.GetComponent<HQWallItemSelection>().SelectedItem);

        // Held for a second, delete only opens the note; Escape cancels it.
        InputDriver.Hold("<Keyboard>/x"); Host.Run(70); InputDriver.Release("<Keyboard>/x"); Host.Run(2);
        Assert.True(editor.DeleteConfirmationPending);
        InputDriver.Press("<Keyboard>/escape"); Host.Run(2);
        Assert.False(editor.DeleteConfirmationPending);
        Assert.True(line.activeSelf);

        // Asked again, moving to Confirm and pressing place returns it.
        InputDriver.Hold("<Keyboard>/x"); Host.Run(70); InputDriver.Release("<Keyboard>/x"); Host.Run(2);
        InputDriver.Press("<Keyboard>/a"); Host.Run(2);
        InputDriver.Press("<Keyboard>/enter"); Host.Run(3);
        Assert.False(line.activeSelf);
        Assert.Empty(camp.placedObjects);
        Assert.Equal(1, card.quantity);
    }

    [Fact]
    public void ASavedLayoutIsRebuiltWhenMainLoadsAgain()
    {
        var (editor, camp, _) = OpenCamp();
        Vector3 at = Place(editor, camp).transform.position;
        editor.ExitEditor();

        SceneManager.LoadScene("Main");
        Host.Run(5);
        var reloaded = Zone(HomeEditorManager.Instance, "PlayerBaseEditorZone");
        var line = Assert.Single(reloaded.placedObjects);
        Assert.Equal(95, line.GetComponent<PlacedObject>().cardID.idNumber);
        Assert.Equal(at, line.transform.position);
    }

    [Fact]
    public void HQRoomViewsHideWhatStandsBetweenTheCameraAndTheEditedWall()
    {
        var editor = Boot();
        WorldEditorProgression.UnlockHomePlot();
        CardenSave.SetInt("Upgrades.HQ.Level", 2);
        Object.FindAnyObjectByType<HQUpgradeTerminal>(FindObjectsInactive.Include).RestoreSavedSceneState();
        var room = Zone(editor, "HQInterior");
        var view = room.interiorView;
        Renderer back = view.walls[0], left = view.walls[1], right = view.walls[2], roof = view.ceiling[0];
        var cabinet = Block("Cabinet", new Vector3(40f, 1f, 3.5f), new Vector3(1.5f, 2f, 1f));
        cabinet.gameObject.AddComponent<PlacedObject>().isPlaced = true;
        room.placedObjects.Add(cabinet.gameObject);

        // Entering HQ3 frames its back wall: only that wall shows, and the cabinet standing
        // before it is hidden but still keeps wall items off its outline.
        Assert.True(editor.TryEnterAreaFromFieldGuide(room, out _));
        Host.Run(2);
        Assert.Equal(HomeEditorManager.WallView.Back, editor.ActiveCameraView);
        Assert.False(back.forceRenderingOff);
        Assert.True(left.forceRenderingOff && right.forceRenderingOff && roof.forceRenderingOff);
        Assert.True(cabinet.forceRenderingOff);
        var shelf = Block("Shelf", new Vector3(40f, 1.5f, 4.9f), new Vector3(1f, .3f, .2f)).gameObject;
        Assert.True(view.BlocksWallPlacement(shelf, false));
        shelf.transform.position = new Vector3(43.5f, 1.5f, 4.9f);
        Assert.False(view.BlocksWallPlacement(shelf, false));

        view.CycleWall(1);
        Assert.Equal(HomeEditorManager.WallView.LowerRight, editor.ActiveCameraView);
        Assert.True(back.forceRenderingOff);
        Assert.False(right.forceRenderingOff);

        view.ShowOverheadFurniture();
        Assert.Equal(HomeEditorManager.WallView.Room, editor.ActiveCameraView);
        Assert.True(view.walls.All(w => w.forceRenderingOff));
        Assert.False(cabinet.forceRenderingOff);

        // The options note takes the pointer while it is open.
        view.ToggleHQViewMenu();
        Assert.True(editor.OptionsFocused && HQInteriorEditorView.BlocksPointer);
        view.ToggleHQViewMenu();
        Assert.False(HQInteriorEditorView.BlocksPointer);

        editor.ExitEditor();
        Assert.True(view.walls.Concat(view.ceiling).All(r => !r.forceRenderingOff));
    }

    [Fact]
    public void TheTerminalTakesLogsCoalAndCoinsAndBuildsLevelOneThenTwo()
    {
        // Cecil has shown the terminal; the player stands before it with a dozen logs and coal.
        Continue(() =>
        {
            CardenSave.SetInt("Story.Cecil.HQTerminalUnlocked", 1);
            CardenSave.SetInt("CountDollar", 200);
            CardenSave.SetString(InventoryProgress.SaveKey, Inventory((2, 12), (12, 12)));
            CardenSave.SetString(PlayerLocationProgress.SaveKey, Standing(40f, -10.5f));
        });
        var terminal = Object.FindAnyObjectByType<HQUpgradeTerminal>();
        var bed = terminal.level3.transform.Find("Bed").gameObject;
        // The first press picks the logs; five fill their pile, and a sixth is refused.
        Keys("<Mouse>/leftButton enter enter enter enter enter enter enter");
        Assert.Equal(5, CardenSave.GetInt("Upgrades.HQ.Logs"));
        Assert.Equal(7, CardManager.Instance.GetCardById(2).quantity);
        // Five coal, then a held press on the coins pays the rest: level 1, and the cutscene builds it.
        Keys("enter enter enter enter enter enter enter");
        Hold("<Keyboard>/enter");
        Assert.Equal(1, CardenSave.GetInt("Upgrades.HQ.Level"));
        Assert.True(terminal.IsBuilding && HQTentSleep.IsUpgradeBlocked(bed));
        Host.Run(1200);
        Assert.True(terminal.level2.activeSelf && !terminal.basic.activeSelf);
        Assert.False(HQTentSleep.IsUpgradeBlocked(bed));

        // Opened again on the coins: they fill first, then the logs and the coal build level 2.
        Keys("<Mouse>/leftButton enter");
        Hold("<Keyboard>/enter");
        Keys("<Gamepad>/leftShoulder enter enter enter enter enter enter <Gamepad>/leftShoulder enter enter enter enter enter");
        Assert.Equal(2, CardenSave.GetInt("Upgrades.HQ.Level"));
        Host.Run(1200);
        Assert.True(terminal.level3.activeSelf && !terminal.level2.activeSelf);
        Assert.False(terminal.gameObject.activeSelf);
    }

    [Fact]
    public void AGalleryPrintPinsOnTheHQ3WallAndUnpinningIsUndoable()
    {
        var editor = Boot();
        var photos = HQWallPhotoDisplay.Instance;
        string path = System.IO.Path.Combine(Application.persistentDataPath, "print.png");
        System.IO.File.WriteAllBytes(path, new Texture2D(2, 2).EncodeToPNG());
        photos.gallery.savedPhotoPaths.Add(path);
        Assert.True(photos.gallery.TryDevelopPhoto(path));
        // Before HQ3 there is no wall to pin on.
        Assert.False(photos.TryPinPhoto(0, path));

        WorldEditorProgression.UnlockHomePlot();
        CardenSave.SetInt("Upgrades.HQ.Level", 2);
        Object.FindAnyObjectByType<HQUpgradeTerminal>(FindObjectsInactive.Include).RestoreSavedSceneState();
        Assert.True(editor.TryEnterAreaFromFieldGuide(Zone(editor, "HQInterior"), out _));
        Assert.True(photos.TryPinPhoto(0, path));
        Assert.Equal(path, CardenSave.GetString(HQWallPhotoDisplay.LeftKey));
        Assert.True(photos.TryUnpinPhoto(0));
        Assert.False(CardenSave.HasKey(HQWallPhotoDisplay.LeftKey));
        Assert.True(editor.UndoEditorAction());
        Assert.Equal(path, CardenSave.GetString(HQWallPhotoDisplay.LeftKey));
    }

    [Fact]
    public void EditorAreasOpenWithTheHomePlotAndHQStageThree()
    {
        Boot();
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
        Boot();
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
