/*
 * Lets the player pick a gallery photo for a placed frame by leaving the home editor and then
 * returning to it. BeginForFrame saves the editor's view state, exits the editor and starts
 * opening the album. TryChoose applies a path through HQFramePhoto, saves the layout and closes
 * the field guide. Update notices when the guide has closed, and ReturnToEditor then re-enters the
 * area with the saved state and reselects the frame. The static Current marks the one active
 * session; the component is added to the editor's object once and reused.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using static HomeEditorManager;

public sealed class HQFramePhotoPicker : MonoBehaviour
{
    public static HQFramePhotoPicker Current { get; private set; }
    /// <summary>
    /// A session is active exactly while target is set.
    /// </summary>
    public static bool IsChoosing => Current != null && Current.target != null;

    GameObject target;
    HomeEditorManager editor;
    ZoneEditor zone;
    WallView wall;
    FurnitureCategory category;
    bool sawGuide;
    int deskSlot;
    float openedAt;

    public static GameObject SelectedFrame(HomeEditorManager owner)
    {
        if (owner == null || !owner.isEditorOpen || owner.DeleteConfirmationPending) return null;
        // The frame being edited takes priority over the wall selection.
        var item = owner.EditingObject != null ? owner.EditingObject : owner.GetComponent<HQWallItemSelection>()?.SelectedItem;
        return HQWallFurnitureFacing.IsFrame(item) && item.GetComponent<PlacedObject>().isPlaced ? item : null;
    }

    public static bool Begin(HomeEditorManager owner) => BeginForFrame(owner, SelectedFrame(owner));

    public static bool NeedsPhoto(GameObject frame) =>
        HQWallFurnitureFacing.IsFrame(frame) && string.IsNullOrEmpty(frame.GetComponent<PlacedObject>()?.photoPath);

    public static bool BeginForFrame(HomeEditorManager owner, GameObject frame)
    {
        // Refuses to start a second session while one is active.
        if (owner == null || !owner.isEditorOpen || owner.DeleteConfirmationPending || frame == null ||
            !HQWallFurnitureFacing.IsFrame(frame) || frame.GetComponent<PlacedObject>()?.isPlaced != true ||
            owner.currentZone == null || !owner.currentZone.placedObjects.Contains(frame) ||
            IsChoosing || systemManager.Instance == null) return false;
        var picker = owner.GetComponent<HQFramePhotoPicker>();
        if (picker == null) picker = owner.gameObject.AddComponent<HQFramePhotoPicker>();
        // Editor view state is saved before CancelPlacement and ExitEditor, and ReturnToEditor
        // restores these values.
        picker.editor = owner; picker.zone = owner.currentZone;
        picker.wall = owner.ActiveCameraView; picker.category = owner.InventoryCategory;
        picker.deskSlot = owner.SelectedDeskSlot;
        owner.CancelPlacement();
        picker.target = frame; picker.sawGuide = false; picker.openedAt = Time.unscaledTime;
        Current = picker;
        owner.ExitEditor();
        picker.StartCoroutine(picker.OpenAlbum());
        return true;
    }

    IEnumerator OpenAlbum()
    {
        float deadline = Time.unscaledTime + 2f;
        while (IsChoosing && !systemManager.Instance.CanOpenNavigationView && Time.unscaledTime < deadline) yield return null;
        if (IsChoosing) systemManager.Instance.viewPhotoGallery();
    }

    public bool TryChoose(string path)
    {
        // A photo is accepted only while the field guide is open.
        if (target == null || !systemManager.Instance.IsFieldGuideOpen) return false;
        var frame = target.GetComponent<HQFramePhoto>();
        if (frame == null) frame = target.AddComponent<HQFramePhoto>();
        if (!frame.SetPhoto(path)) return false;
        editor.SaveLayout();
        systemManager.Instance.ToggleFieldGuide();
        return true;
    }

    void Update()
    {
        if (!IsChoosing || Current != this) return;
        if (systemManager.Instance != null && systemManager.Instance.IsFieldGuideVisible) { sawGuide = true; return; }
        // Returns once the guide was seen and has closed, or after 3 seconds if it never appeared.
        // ReturnToEditor clears target before its first yield, so it starts only once.
        if (sawGuide || Time.unscaledTime - openedAt > 3f) StartCoroutine(ReturnToEditor());
    }

    IEnumerator ReturnToEditor()
    {
        // Position and card are captured before target is cleared; together they identify the
        // frame again after re-entry.
        var position = target.transform.position;
        var card = target.GetComponent<PlacedObject>().cardID;
        target = null; Current = null;
        if (editor == null || zone == null) yield break;
        editor.SetInventoryCategory(category);
        // Desk and decoration categories keep the current wall view.
        if (category != FurnitureCategory.Desk && category != FurnitureCategory.Decorations) editor.SetWallView(wall);
        if (!editor.TryEnterAreaFromFieldGuide(zone, out _)) yield break;
        if (category == FurnitureCategory.Desk) editor.SelectDeskSlot(deskSlot);
        // Waits 0.7 real seconds after entering before closing the catalog and selecting.
        yield return new WaitForSecondsRealtime(0.7f);
        editor.CloseCatalog();
        // Matches the same card within about 0.03 units of the old position (squared distance
        // below 0.001).
        var restored = zone.placedObjects.FirstOrDefault(o => o != null &&
            o.GetComponent<PlacedObject>()?.cardID == card && Vector3.SqrMagnitude(o.transform.position - position) < 0.001f);
        editor.GetComponent<HQWallItemSelection>()?.SelectItem(restored);
    }

    void OnDisable()
    {
        // Disabling ends the session so IsChoosing turns false.
        if (Current == this) Current = null;
        target = null;
    }
}
