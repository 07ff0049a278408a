/*
 * Builds and runs the editor section of the field guide. The left page lists the unlocked places
 * and a back entry. The right page lists the edit modes for the chosen place. Prepare reloads the
 * places from HomeEditorManager, picks a default place near the player, builds the page UI once
 * and refreshes it. Navigate, Select, ChoosePlace and the Activate methods then move one selection
 * index and hand the work to HomeEditorManager. The index covers the places first, then the back
 * entry, then the modes, and Refresh recolours and relabels every row from it.
 */
using DG.Tweening;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public sealed class GuidebookEditorPage : MonoBehaviour
{
    /// <summary>
    /// Text colour given to every label that Text creates.
    /// </summary>
    static readonly Color Ink = new Color32(112, 78, 51, 255);
    FieldGuideNav guide;
    TMP_Text information;
    TMP_Text placeTitle;
    /// <summary>
    /// Reloaded on every Prepare, so indices into it are only valid until the next Prepare.
    /// </summary>
    ZoneEditor[] zones = Array.Empty<ZoneEditor>();
    readonly List<Image> rows = new List<Image>();
    readonly List<Image> tools = new List<Image>();
    readonly List<Image> wallViews = new List<Image>();
    /// <summary>
    /// Combined index. Values 0 to zones.Length-1 are places, zones.Length is "Back to index", and
    /// zones.Length+1+i is mode i. For example, with two places and an indoor place chosen, 0–1 are
    /// places, 2 is back and 3–5 are modes.
    /// </summary>
    int selected;
    /// <summary>
    /// The chosen place is stored as a zone ID rather than an index, so it survives the zone list
    /// being rebuilt in Prepare.
    /// </summary>
    string chosenZoneId;
    public int AvailableCount => zones.Length;
    public int SelectedIndex => selected;
    /// <summary>
    /// Returns -1 when the stored ID is null or no longer among the zones.
    /// </summary>
    public int ChosenPlaceIndex => Array.FindIndex(zones, z => z.zoneID == chosenZoneId);
    /// <summary>
    /// Indoor places offer three modes (furniture, wall items, desk), outdoor places one, and no
    /// chosen place none.
    /// </summary>
    public int VisibleModeCount => ChosenPlaceIndex < 0 ? 0 : zones[ChosenPlaceIndex].indoorOnly ? 3 : 1;

    public void Prepare(FieldGuideNav owner)
    {
        guide = owner;
        zones = HomeEditorManager.Instance != null
            ? HomeEditorManager.Instance.AvailableFieldGuideZones()
            : Array.Empty<ZoneEditor>();
        // Keeps the previous choice if that zone is still available. Otherwise it prefers an
        // indoor zone that contains the player, then the zone whose bounds are nearest the player,
        // then the first zone. The ID stays null when the list is empty.
        if (!zones.Any(z => z.zoneID == chosenZoneId))
        {
            var player = playerMovement.Instance;
            var nearest = player == null ? zones.FirstOrDefault()
                : zones.OrderBy(z => z.zoneBounds.bounds.SqrDistance(player.transform.position)).FirstOrDefault();
            var current = zones.FirstOrDefault(z => z.indoorOnly && player != null &&
                z.zoneBounds.bounds.Contains(player.transform.position));
            chosenZoneId = (current != null ? current : nearest)?.zoneID;
        }
        GuidebookSpreadBook.Spread spread = guide.spreadBook.Find(GuidebookSection.Editor);
        if (spread == null) return;
        // The UI is built only once. If Paper fails, rows stays empty and the build is retried on
        // the next Prepare.
        if (rows.Count == 0)
        {
            RectTransform left = Paper(spread.left, "Editor destinations");
            RectTransform right = Paper(spread.right, "Editor information");
            // Returns before Refresh, which needs the labels built below.
            if (left == null || right == null) return;
            Text(left, "Title", "BUILD & DECORATE", 265, 58, 28);
            Text(left, "Subtitle", "1 · CHOOSE A PLACE", 220, 30, 19);
            // Five place rows are created. Refresh shows rows 0 to zones.Length, so they hold up
            // to four places plus the back entry.
            for (int i = 0; i < 5; i++)
            {
                var row = Rect("Place " + i, left, new Vector2(342, 74), new Vector2(0, 135 - i * 88)).gameObject.AddComponent<Image>();
                row.sprite = Resources.Load<Sprite>("UI/HomeEditorControlPill");
                row.type = Image.Type.Sliced;
                row.raycastTarget = false;
                Text(row.transform, "Name", "", 0, 64, 26);
                rows.Add(row);
            }
            Text(left, "Footer", "Choose what to edit on the right", -294, 26, 18);
            Text(right, "Title", "2 · WHAT TO EDIT?", 265, 50, 27);
            placeTitle = Text(right, "Selected place", "", 212, 34, 22);
            // Three tool slots match the largest VisibleModeCount.
            for (int i = 0; i < 3; i++)
            {
                var tool = Rect("Edit mode " + i, right, new Vector2(342, 94), new Vector2(0, 116 - i * 122)).gameObject.AddComponent<Image>();
                tool.sprite = Resources.Load<Sprite>("UI/HomeEditorControlPill");
                tool.type = Image.Type.Sliced;
                tool.raycastTarget = false;
                Text(tool.transform, "Name", "", 17, 40, 27);
                Text(tool.transform, "Description", "", -22, 34, 17);
                tools.Add(tool);
            }
            information = Text(right, "Details", "", -265, 82, 18);
        }
        // The upper bound is the last valid index, zones.Length + VisibleModeCount. This keeps an
        // old selection in range after the zone list or mode count shrinks.
        selected = Mathf.Clamp(selected, 0, zones.Length + VisibleModeCount);
        Refresh();
    }

    /// <summary>
    /// Replaces a spread side's printed page with a note-paper panel and returns the panel's
    /// RectTransform, which is the parent for all later content. Returns null when the side has no
    /// TMP_Text to anchor to. The paper sprite, type and colour are copied from the pause menu's
    /// content backdrop when it exists; otherwise a plain cream colour is used.
    /// </summary>
    RectTransform Paper(Transform side, string name)
    {
        var pageText = side.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault();
        if (pageText == null) return null;
        var pauseMenu = FindAnyObjectByType<CardenPauseMenu>(FindObjectsInactive.Include);
        var paper = pauseMenu != null && pauseMenu.presentation != null && pauseMenu.presentation.menuContent != null
            ? pauseMenu.presentation.menuContent.parent.GetComponent<Image>() : null;
        // Copy the exact paper pose from the page being replaced, so every
        // subpage shares one stationary page and its own line-space offset.
        var rect = Rect(name, pageText.transform.parent, new Vector2(430, 700), Vector2.zero);
        rect.localScale = pageText.transform.localScale;
        rect.localPosition = pageText.transform.localPosition;
        rect.localRotation = pageText.transform.localRotation;
        // When the side has line detailing, the panel is moved so its x and y sit on the centre of
        // the line sprite. That centre is mapped into the panel parent's space, and the copied z
        // is kept.
        var lines = side.GetComponentsInChildren<SpriteRenderer>(true)
            .FirstOrDefault(r => r.name == "Page Line Detailing");
        if (lines != null)
        {
            var layout = QuestPagePolish.RelativeLayout(lines.transform, rect.parent);
            Vector3 linePosition = layout.MultiplyPoint3x4(lines.sprite != null
                ? lines.sprite.bounds.center : Vector3.zero);
            rect.localPosition = new Vector3(linePosition.x, linePosition.y, rect.localPosition.z);
        }
        // Hides every existing text on the side. This runs before any labels are added, so the new
        // labels stay visible.
        foreach (var text in side.GetComponentsInChildren<TMP_Text>(true)) text.gameObject.SetActive(false);
        var image = Rect("Note paper", rect, new Vector2(398, 660), Vector2.zero).gameObject.AddComponent<Image>();
        image.sprite = paper != null ? paper.sprite : null;
        image.type = paper != null ? paper.type : Image.Type.Simple;
        image.color = paper != null ? paper.color : new Color(0.98f, 0.96f, 0.92f);
        image.raycastTarget = false;
        PauseNoteStyle.ApplyPaper(image, 580, null);
        return image.rectTransform;
    }

    /// <summary>
    /// Creates an empty UI object under parent without keeping world position, so size and position
    /// are read in the parent's local layout.
    /// </summary>
    static RectTransform Rect(string name, Transform parent, Vector2 size, Vector2 position)
    {
        var rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
        rect.SetParent(parent, false);
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
        return rect;
    }

    /// <summary>
    /// Creates a centred, wrapping, non-clickable label 318 units wide at vertical offset y. It
    /// borrows the font from the first text found in the Language spread, so the editor pages match
    /// the rest of the guide.
    /// </summary>
    TMP_Text Text(Transform parent, string name, string value, float y, float height, float size)
    {
        var label = Rect(name, parent, new Vector2(318, height), new Vector2(0, y))
            .gameObject.AddComponent<TextMeshProUGUI>();
        var sample = guide.spreadBook.Find(GuidebookSection.Language).root.GetComponentInChildren<TMP_Text>(true);
        if (sample != null) label.font = sample.font;
        label.text = value;
        label.fontSize = size;
        label.color = Ink;
        label.alignment = TextAlignmentOptions.Midline;
        label.textWrappingMode = TextWrappingModes.Normal;
        label.margin = Vector4.zero;
        label.raycastTarget = false;
        return label;
    }

    /// <summary>
    /// Display names for known zone IDs; any other ID is shown as is.
    /// </summary>
    public static string PlaceName(ZoneEditor zone) => zone.zoneID switch
    {
        "PlayerBaseEditorZone" => "Player Camp",
        "LeftZone" => "HQ · Left yard",
        "HQRight" => "HQ · Right yard",
        "HQInterior" => "HQ · Interior",
        _ => zone.zoneID
    };

    /// <summary>
    /// Redraws both pages from selected and the chosen place. The selected row gets alpha .55, the
    /// chosen place .28 and every other row .16, so the chosen place stays marked while the cursor
    /// is on a mode.
    /// </summary>
    void Refresh()
    {
        for (int i = 0; i < rows.Count; i++)
        {
            rows[i].gameObject.SetActive(i <= zones.Length);
            if (i <= zones.Length)
            {
                rows[i].color = i == selected ? new Color(.82f, .63f, .30f, .55f)
                    : i == ChosenPlaceIndex ? new Color(.82f, .63f, .30f, .28f)
                    : new Color(.68f, .55f, .36f, .16f);
                rows[i].GetComponentInChildren<TMP_Text>(true).text =
                    i == zones.Length ? "Back to index" : PlaceName(zones[i]);
            }
        }
        // The names and descriptions arrays have exactly VisibleModeCount entries, which the loop
        // below relies on.
        bool indoors = ChosenPlaceIndex >= 0 && zones[ChosenPlaceIndex].indoorOnly;
        var names = indoors
            ? new[] { "Room furniture", "Wall items", "Desk" }
            : new[] { "Edit this area" };
        var descriptions = indoors
            ? new[] { "Tables, seating and storage", "Shelves, frames, photos and map", "Five spots per placed desk" }
            : new[] { "Furniture and outdoor items" };
        if (placeTitle != null) placeTitle.text = ChosenPlaceIndex < 0 ? "No unlocked places" : PlaceName(zones[ChosenPlaceIndex]);
        for (int i = 0; i < tools.Count; i++)
        {
            tools[i].gameObject.SetActive(i < VisibleModeCount);
            if (i < VisibleModeCount)
            {
                tools[i].color = selected == zones.Length + 1 + i ? new Color(.82f, .63f, .30f, .55f)
                    : new Color(.68f, .55f, .36f, .16f);
                tools[i].transform.Find("Name").GetComponent<TMP_Text>().text = names[i];
                tools[i].transform.Find("Description").GetComponent<TMP_Text>().text = descriptions[i];
            }
        }
        // The unlock message comes first, then the empty-list message, then the general hint.
        information.text = !WorldEditorProgression.IsEditorAvailable
                ? "Receive your field guide to unlock camp editing."
                : ChosenPlaceIndex < 0 ? "No editing areas are available yet."
                : "Camera and visibility controls are inside the editor.\nYour room returns to normal when you leave.";
    }

    public void Navigate(int direction)
    {
        // Counts places, the back entry and the visible modes. Adding count before the modulo
        // wraps negative steps, so with count 6 and selected 0, a step of -1 gives (0-1+6)%6 = 5.
        int count = zones.Length + 1 + VisibleModeCount;
        selected = (selected + direction + count) % count;
        Refresh();
        CardenUiSfx.Navigate(direction > 0);
    }

    /// <summary>
    /// With pointer, the mouse is hit-tested against visible place rows and then mode slots using
    /// the main camera. A miss does nothing. Otherwise the current selected index is activated.
    /// </summary>
    public void Select(bool pointer)
    {
        if (pointer) {
            if (Mouse.current == null) return;
            int place = rows.FindIndex(row => row.gameObject.activeInHierarchy &&
                RectTransformUtility.RectangleContainsScreenPoint(row.rectTransform,
                Mouse.current.position.ReadValue(), Camera.main));
            if (place < 0) {
                int mode = tools.FindIndex(row => row.gameObject.activeInHierarchy &&
                    RectTransformUtility.RectangleContainsScreenPoint(row.rectTransform,
                    Mouse.current.position.ReadValue(), Camera.main));
                if (mode < 0) return;
                selected = zones.Length + 1 + mode;
            } else selected = place;
        }
        // Modes come after the back entry, so subtracting zones.Length+1 gives the mode number.
        if (selected > zones.Length) ActivateMode(selected - zones.Length - 1);
        else if (selected == zones.Length) guide.ReturnHomeFieldguide();
        else ChoosePlace(selected);
    }

    public void ChoosePlace(int index)
    {
        if (index < 0 || index >= zones.Length) return;
        chosenZoneId = zones[index].zoneID;
        // Moves the cursor onto the first mode of the new place.
        selected = zones.Length + 1;
        Refresh();
        CardenUiSfx.Confirm();
    }

    public void ActivateMode(int mode)
    {
        var manager = HomeEditorManager.Instance;
        if (manager == null || ChosenPlaceIndex < 0 || mode < 0 || mode >= VisibleModeCount) return;
        var zone = zones[ChosenPlaceIndex];
        // Indoor mode 2 is the desk and goes straight to desk mode. A failure message is shown on
        // the right page.
        if (zone.indoorOnly && mode == 2)
        {
            if (!manager.TryEnterDeskMode(out string deskMessage)) information.text = deskMessage;
            return;
        }
        manager.SetInventoryCategory(HomeEditorManager.FurnitureCategory.All);
        // Show the target wall segment before the camera transition finishes.
        if (zone.indoorOnly)
        {
            zone.interiorView?.ConfigureGuideVisibility(false, false);
            // Mode 1 (wall items) uses the lower-left wall and mode 0 (room furniture) the
            // lower-right.
            manager.SetWallView(mode == 1 ? HomeEditorManager.WallView.LowerLeft : HomeEditorManager.WallView.LowerRight);
        }
        if (!manager.TryEnterAreaFromFieldGuide(zone, out string message))
        {
            information.text = message;
            return;
        }
        // After a successful entry the category and wall view are set again, so they hold both
        // before and after the entry call.
        if (zone.indoorOnly) { manager.SetInventoryCategory(HomeEditorManager.FurnitureCategory.All); manager.SetWallView(mode == 1 ? HomeEditorManager.WallView.LowerLeft : HomeEditorManager.WallView.LowerRight); }
    }

    // Decoration is only a placement tool inside HQ3.
    public void ActivateTool(int index)
    {
        // Every tool works on the HQInterior zone and needs its interior view.
        var hq3 = zones.FirstOrDefault(z => z.zoneID == "HQInterior");
        if (hq3 == null || hq3.interiorView == null)
        {
            information.text = "Upgrade to HQ3 to use these tools.";
            CardenUiSfx.Denied();
            return;
        }
        var view = hq3.interiorView;
        // Index 3 toggles only the roof and index 4 only the walls; the other flag is passed
        // through unchanged.
        if (index == 3 || index == 4)
        {
            view.ConfigureGuideVisibility(index == 4 ? !view.ShowWallsInEditor : view.ShowWallsInEditor,
                index == 3 ? !view.ShowRoofInEditor : view.ShowRoofInEditor);
            Refresh();
            CardenUiSfx.Confirm();
        }
        else if (index == 2)
        {
            // Gallery already hosts the photo catalogue, so it is opened directly.
            guide.galleryOpenLogic();
            information.text = "Choose a developed photo in Gallery to hang it on your wall.";
        }
        else if (index == 7)
        {
            if (!HomeEditorManager.Instance.TryEnterDeskMode(out string message)) information.text = message;
        }
        else if (index == 0 || index == 1 || index == 5 || index == 6)
        {
            var manager = HomeEditorManager.Instance;
            if (manager == null) return;
            if (index == 5 || index == 6) view.ConfigureGuideVisibility(false, false);
            // Index 6 maps to PictureFrames, 1 to WallShelves, 0 to Desk and 5 to Decorations. Indices 0
            // and 1 later use the left wall and 5 and 6 the right.
            manager.SetInventoryCategory(index == 6 ? HomeEditorManager.FurnitureCategory.PictureFrames
                : index == 1 ? HomeEditorManager.FurnitureCategory.WallShelves
                : index == 0 ? HomeEditorManager.FurnitureCategory.Desk
                : HomeEditorManager.FurnitureCategory.Decorations);
            // Stores the category chosen above. If the entry fails, it is reset to All; if the
            // entry succeeds, it is applied again along with the wall view for the tool.
            var previousCategory = manager.InventoryCategory;
            if (!manager.TryEnterAreaFromFieldGuide(hq3, out string message))
            {
                manager.SetInventoryCategory(HomeEditorManager.FurnitureCategory.All);
                information.text = message;
            }
            else { manager.SetInventoryCategory(previousCategory); manager.SetWallView(index == 0 || index == 1 ? HomeEditorManager.WallView.LowerLeft : HomeEditorManager.WallView.LowerRight); }
        }
    }

    /// <summary>
    /// Only 0–2 are accepted, and each is cast directly to a WallView value.
    /// </summary>
    public void ActivateWallView(int index)
    {
        if (index < 0 || index >= 3 || HomeEditorManager.Instance == null) return;
        HomeEditorManager.Instance.SetWallView((HomeEditorManager.WallView)index);
        Refresh();
        // ActivateTool(0) sets the lower-left wall on a successful entry, so the requested view is
        // applied again afterwards to win.
        ActivateTool(0);
        if (HomeEditorManager.Instance != null) HomeEditorManager.Instance.SetWallView((HomeEditorManager.WallView)index);
    }
}
