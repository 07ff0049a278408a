using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;
using Xunit;

public class NatureTests
{
    static T Find<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single();

    static string SavePhoto(PolaroidPhotoManager photos)
    {
        Assert.True(photos.TrySaveEncodedPhoto(new byte[] { 1, 2, 3 }));
        return photos.savedPhotoPaths.Last();
    }

    [Fact]
    public void MainHoldsTheFishingBugAndGuideObjectsAndTheRodCardEquipsTheRod()
    {
        TestWorld.Boot();
        Host.Run(2);
        Assert.NotNull(FishingManager.Instance);
        Assert.NotNull(BugSpawnManager.Instance);
        Assert.NotNull(PlayerBugDetector.Instance);
        Assert.Equal(FishingManager.FishingState.Idle, FishingManager.Instance.CurrentState);
        var rod = Object.Instantiate(Find<cardActionsLogic>().FishingRod);
        Host.Run(1);
        Assert.Equal(FishingManager.FishingState.Equipped, FishingManager.Instance.CurrentState);
        Assert.Same(rod.GetComponent<FishingRod>(), FishingManager.Instance.currentRod);
    }

    [Fact]
    public void ABobberLandingOutsideTheWaterEndsTheCastWithoutWaiting()
    {
        TestWorld.Boot();
        var manager = FishingManager.Instance;
        var bobber = Object.Instantiate(manager.baitPrefabs[0], new Vector3(500f, 0f, 500f), Quaternion.identity);
        manager.bobberInstance = bobber;
        manager.SetState(FishingManager.FishingState.Casting);
        manager.OnBobberHitWater(bobber.GetComponent<BobberController>());
        Assert.NotEqual(FishingManager.FishingState.Waiting, manager.CurrentState);
        Assert.Null(manager.ActiveFishingZone);
    }

    [Fact]
    public void TheNibbleFishCirclesInUnderTheBobberAndLeavesOnRetreat()
    {
        TestWorld.Boot();
        var bobber = Object.Instantiate(FishingManager.Instance.baitPrefabs[0]).GetComponent<BobberController>();
        var fish = NibbleFishVisual.Begin(bobber, null);
        Assert.Same(fish, NibbleFishVisual.Begin(bobber, null));
        float start = Vector3.Distance(fish.transform.position, bobber.transform.position);
        Host.Run(120);
        Assert.True(Vector3.Distance(fish.transform.position, bobber.transform.position) < start);
        Assert.True(fish.transform.position.y < bobber.transform.position.y);
        fish.Retreat();
        Host.Run(70);
        Assert.True(fish == null);
    }

    [Fact]
    public void EnteringABugZoneSpawnsItsBugsAndNoneIsCaughtWithoutTheNet()
    {
        TestWorld.Boot();
        var zone = Find<ZoneTrigger>();
        zone.BugCategory.possibleBugs.RemoveAll(b => b.isFlying);
        BugSpawnManager.Instance.ZoneEntered(zone);
        Host.Run(30);
        var bug = Object.FindObjectsByType<BugReactionLogic>(FindObjectsSortMode.None).Single();
        Assert.Equal("Ladybug", bug.baseData.bugName);
        Assert.True(bug.CompareTag("QuickGroundBug"));
        Assert.NotNull(bug.GetComponent<CardenGroundBugAudio>());

        Assert.False(PlayerBugDetector.Instance.TryCatchBug(bug.gameObject));
        Host.Run(1);
        Assert.True(bug != null && bug.gameObject.activeSelf);
        Assert.Equal(0, FieldGuideProgress.BugCatchCount(1));
    }

    [Fact]
    public void AFlyingBugRisesIntoItsFlightBandAboveTheGround()
    {
        TestWorld.Boot();
        var zone = Find<ZoneTrigger>();
        zone.BugCategory.possibleBugs.RemoveAll(b => !b.isFlying);
        BugSpawnManager.Instance.ZoneEntered(zone);
        Host.Run(30);
        var bug = Object.FindObjectsByType<BugReactionLogic>(FindObjectsSortMode.None).Single();
        Assert.Equal("Butterfly", bug.baseData.bugName);
        Assert.NotNull(bug.GetComponent<CardenFlyingBugFlapAudio>());
        Assert.InRange(bug.transform.position.y, 3.5f, 5.5f);
    }

    [Fact]
    public void TheCollectionsSpreadGivesEachSpecimenACutLineStickerHiddenUntilCaught()
    {
        TestWorld.Boot();
        var nav = Find<FieldGuideNav>();
        nav.PrepareSection(GuidebookSection.CardVault);
        // One slot per specimen (the meadow's two bugs and the pond's fish), its name taped over until caught.
        var names = nav.spreadBook.Find(GuidebookSection.CardVault).root.GetComponentsInChildren<GuidebookStickerOutline>(true)
            .Where(o => o.transform.parent.gameObject.activeSelf)
            .Select(o => o.transform.parent.Find("Name tape").GetComponentInChildren<TMP_Text>(true).text);
        Assert.Equal(new[] { "????", "????", "????" }, names);
        Assert.False(CollectionRevealProgress.IsCaught(true, 1));
    }

    [Fact]
    public void AShotTakenThroughTheOpenCameraIsSavedAndSpendsOneRollShot()
    {
        TestWorld.Boot();
        Host.Run(900);
        TutorialDialogueManager.Instance.hasFullyUnpacked = true;
        Object.FindAnyObjectByType<systemManager>().OnCameraOpen();
        Host.Run(120);
        var photos = Find<PolaroidPhotoManager>();
        var film = Find<PhotographyLogic>().photoCardID;
        int quantity = film.quantity;
        InputDriver.Press("<Mouse>/leftButton");
        // The PNG encode runs on a worker thread, which takes wall time the frames don't.
        for (int i = 0; i < 5000 && photos.savedPhotoPaths.Count == 0; i++) Host.Run(1);
        Host.Run(120);
        Assert.Single(photos.savedPhotoPaths);
        Assert.Single(System.IO.Directory.GetFiles(System.IO.Path.Combine(CardenSave.PersistentDataPath, "SavedPhotos")));
        Assert.False(Find<PhotographyLogic>().IsBusy);
        // Demo film is not charged; the roll loses one of its five shots.
        Assert.Equal(quantity, film.quantity);
        Assert.Equal(4, CardenSave.GetInt("Camera.RollShots.v1", 5));
    }

    [Fact]
    public void ATitleTypedInTheGalleryIsSavedWithThePhotoAndWrittenOnItsCaption()
    {
        TestWorld.Boot();
        var photos = Find<PolaroidPhotoManager>();
        var nav = Find<FieldGuideNav>();
        string path = SavePhoto(photos);
        var caption = nav.PhotographyLogicScript.EnlargedPhoto.transform.parent.Find("Polaroid Caption Paper/Photo Caption").GetComponent<TMP_Text>();
        PhotoTitleEditor.SetCaption(nav.PhotographyLogicScript.EnlargedPhoto, photos, path);
        Assert.Equal("TAP TO REVEAL!", caption.text);
        Assert.True(photos.TryDevelopPhoto(path));

        var editor = PhotoTitleEditor.Ensure(nav);
        nav.PhotographyLogicScript.MasterGalleryIndex = 0;
        editor.BeginEditing();
        Assert.True(editor.IsEditing);
        var hud = nav.PhotographyLogicScript.galleryPhotoHUD;
        hud.GetComponentInChildren<TMP_InputField>(true).text = "  Pond at dawn\t";
        hud.GetComponentsInChildren<Button>(true).First(b => b.name == "Save").onClick.Invoke();

        Assert.False(editor.IsEditing);
        Assert.Equal("Pond at dawn", photos.GetPhotoTitle(path));
        PhotoTitleEditor.SetCaption(nav.PhotographyLogicScript.EnlargedPhoto, photos, path);
        Assert.Equal("Pond at dawn", caption.text);
        photos.LoadPhotoPaths();
        Assert.Equal("Pond at dawn", photos.GetPhotoTitle(path));

        // Cancel leaves the saved title alone.
        editor.BeginEditing();
        hud.GetComponentInChildren<TMP_InputField>(true).text = "Other";
        editor.Cancel();
        Assert.Equal("Pond at dawn", photos.GetPhotoTitle(path));
    }

    [Fact]
    public void AnOpenedPhotoSitsOverABlurredCopyOfTheScreenUntilClosed()
    {
        TestWorld.Boot();
        var hud = Find<FieldGuideNav>().PhotographyLogicScript.galleryPhotoHUD;
        hud.transform.root.gameObject.SetActive(true);
        hud.SetActive(true);
        Host.Run(2);
        var backdrop = GameObject.Find("Photo Focus Backdrop");
        Assert.NotNull(backdrop);
        Assert.True(backdrop.GetComponentInChildren<RawImage>().texture != null);
        Assert.True(hud.GetComponent<Canvas>().sortingOrder > backdrop.GetComponent<Canvas>().sortingOrder);
        Assert.Equal(1f, hud.GetComponent<CanvasGroup>().alpha);

        hud.SetActive(false);
        Host.Run(1);
        Assert.True(backdrop == null);
    }

    [Fact]
    public void TheStickerRevealShowsUntilDismissed()
    {
        TestWorld.Boot();
        var reveal = Find<FieldGuideNav>().gameObject.AddComponent<CollectionStickerReveal>();
        Transform drawnInto = null;
        reveal.Show(null, null, parent => drawnInto = parent, "Ladybug ×1", null);
        Assert.True(CollectionStickerReveal.IsShowing);
        Assert.NotNull(drawnInto);
        Assert.Equal("Ladybug ×1", drawnInto.parent.Find("Name").GetComponent<TMP_Text>().text);
        CollectionStickerReveal.DismissCurrent();
        Assert.False(CollectionStickerReveal.IsShowing);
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
