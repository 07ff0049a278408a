/*
 * Implements two parts of the home editor: a toggle between the available cards and all editor
 * cards, and a desk mode that splits every HQ interior desk into five placement spots. The toggle
 * button sits on an overlay canvas that RefreshAllEditorCardsToggle builds the first time the
 * button should show, and ToggleAllEditorCards flips the browse flag and reopens the catalog under
 * it. Desk mode works through TryDeskLayout, which finds the live desks, sorts them by name and
 * caches the result per frame. TryDeskSlot turns a flat slot index into a rectangle on one desk.
 * DeskSlotForItem, TryDeskSupport and the preview methods use those rectangles to map props to
 * spots and rest them on a surface.
 */
using UnityEngine;
using Unity.Cinemachine;
using System;
using System.Linq;
using UnityEngine.SceneManagement;
using TMPro;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class HomeEditorManager : MonoBehaviour
{
    /// <summary>
    /// Created by RefreshAllEditorCardsToggle on the first refresh where the toggle should show,
    /// then only activated or deactivated.
    /// </summary>
    private GameObject allEditorCardsCanvas;
    private RectTransform allEditorCardsButton;
    private LiveControlPrompt allEditorCardsPrompt;
    /// <summary>
    /// Caption last bound to the prompt; null until the first visible refresh, and null never
    /// equals a bool, so that first refresh always binds.
    /// </summary>
    private bool? allEditorCardsCaption;

    public bool ShowAllEditorCards { get; private set; }
    /// <summary>
    /// The browse flag survives closing the editor but has no effect while the editor is closed.
    /// </summary>
    public bool BrowseAllEditorCards => isEditorOpen && ShowAllEditorCards;

    /// <summary>
    /// While browsing, a card is usable when it is available to the editor.
    /// An already placed prop only needs an unlocked card that may still be
    /// selected here.
    /// </summary>
    public bool CanUseEditorCard(CardID card, GameObject placed = null)
    {
        // Each branch needs a non-null card that is allowed in the current zone and matches the
        // inventory category. With a placed prop the card only has to be unlocked and the prop
        // selectable; without one, CardManager decides availability.
        return card != null
            && IsCardAllowedInCurrentZone(card)
            && MatchesInventoryCategory(card)
            && (placed != null
                ? !card.isLocked && CanSelectFloorItem(placed)
                : CardManager.IsAvailableEditorCard(card));
    }

    public void ReportUnavailableEditorCard(CardID card)
    {
        // Locked cards and empty stock read as not owned; an owned card that is still rejected
        // gets the view message. An unlocked card with quantity 0 shows "Not owned — browse only."
        SetEditorStatus(card == null
            ? "Card unavailable."
            : card.isLocked || card.quantity <= 0
                ? "Not owned — browse only."
                : "Not available in this editing view.");
        CardenSfx.PlayEditorDenied();
    }

    public void ToggleAllEditorCards()
    {
        // Ignored outside the Available tab, and while a delete confirmation, options focus,
        // pause, key rebinding or hand transition is in progress.
        if (!isEditorOpen || !CatalogVisible || CatalogTab != EditorCatalogTab.Available
            || DeleteConfirmationPending || OptionsFocused
            || CardenPauseMenu.IsPaused || ControlBindingSettings.IsListening
            || TestingHand.Instance.IsTransitioning) return;
        ShowAllEditorCards = !ShowAllEditorCards;
        // Hand groups are closed and the Available tab reopened so the catalog rebuilds under the
        // new flag.
        CardHandGroups.Shared.Close();
        OpenCatalog(EditorCatalogTab.Available);
        if (InventoryHandLabel != null) InventoryHandLabel.text = ShowAllEditorCards
            ? "ALL EDITOR CARDS" : "AVAILABLE CARDS";
        RefreshAllEditorCardsToggle();
    }

    public static bool PointerOverEditorCardsToggle
    {
        get
        {
            // False when there is no manager, no button, the button is inactive or there is no
            // mouse; otherwise it tests the current mouse position against the button rectangle.
            return Instance != null && Instance.allEditorCardsButton != null
                && Instance.allEditorCardsButton.gameObject.activeInHierarchy
                && Mouse.current != null && RectTransformUtility.RectangleContainsScreenPoint(
                    Instance.allEditorCardsButton, Mouse.current.position.ReadValue());
        }
    }

    private void RefreshAllEditorCardsToggle()
    {
        // Mirrors the guards in ToggleAllEditorCards, and also hides the button while the field
        // guide is visible.
        bool visible = isEditorOpen && CatalogVisible && CatalogTab == EditorCatalogTab.Available
            && !OptionsFocused && !DeleteConfirmationPending && !CardenPauseMenu.IsPaused
            && !ControlBindingSettings.IsListening
            && (systemManager.Instance == null || !systemManager.Instance.IsFieldGuideVisible);
        if (visible && allEditorCardsCanvas == null)
        {
            // The overlay canvas is parented to the manager and sorted at 100 so it draws above
            // lower-ordered canvases. It scales from a 1920 by 1080 reference, with 0.5 weighting
            // width and height equally.
            allEditorCardsCanvas = new GameObject("Editor card browse toggle", typeof(RectTransform), typeof(Canvas),
                typeof(CanvasScaler), typeof(GraphicRaycaster));
            allEditorCardsCanvas.transform.SetParent(transform, false);
            Canvas canvas = allEditorCardsCanvas.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 100;
            CanvasScaler scaler = allEditorCardsCanvas.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            GameObject button = new GameObject("All editor cards", typeof(RectTransform), typeof(Image), typeof(Button));
            button.transform.SetParent(canvas.transform, false);
            allEditorCardsButton = button.GetComponent<RectTransform>();
            // Anchor and pivot at the top-left, so the button sits 24 units right and 128 down
            // from the screen corner, 420 by 64 reference units in size.
            allEditorCardsButton.anchorMin = allEditorCardsButton.anchorMax = allEditorCardsButton.pivot = new Vector2(0f, 1f);
            allEditorCardsButton.anchoredPosition = new Vector2(24f, -128f);
            allEditorCardsButton.sizeDelta = new Vector2(420f, 64f);
            Image image = button.GetComponent<Image>();
            image.sprite = Resources.Load<Sprite>("UI/HomeEditorControlPill");
            image.type = Image.Type.Sliced;
            image.color = new Color(.12f, .09f, .06f, .98f);
            // A mouse click runs the same method as the bound action, so the same guards apply to
            // both.
            button.GetComponent<Button>().onClick.AddListener(ToggleAllEditorCards);
            TextMeshProUGUI text = new GameObject("Binding and state", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            text.transform.SetParent(button.transform, false);
            text.rectTransform.anchorMin = Vector2.zero;
            text.rectTransform.anchorMax = Vector2.one;
            text.rectTransform.offsetMin = new Vector2(12f, 6f);
            text.rectTransform.offsetMax = new Vector2(-12f, -6f);
            text.font = Resources.Load<TMP_FontAsset>("Fonts/PatrickHand SDF");
            text.fontSize = text.fontSizeMax = 28f;
            text.fontSizeMin = 18f;
            text.enableAutoSizing = true;
            text.color = Color.white;
            text.alignment = TextAlignmentOptions.Center;
            // The label ignores raycasts so clicks fall through to the button image.
            text.raycastTarget = false;
            allEditorCardsPrompt = text.gameObject.AddComponent<LiveControlPrompt>();
            allEditorCardsPrompt.Initialize(text, "All editor cards");
        }
        // The return leaves the caption untouched while the button is hidden.
        if (allEditorCardsCanvas != null) allEditorCardsCanvas.SetActive(visible);
        if (!visible) return;
        // Rebinds only when the flag has changed since the last bind.
        if (allEditorCardsCaption != ShowAllEditorCards)
        {
            allEditorCardsCaption = ShowAllEditorCards;
            // If the action map or runtime actions are missing, null is passed as the action.
            allEditorCardsPrompt.Bind(ActionMapManager.Instance?.RuntimeActions?.FindAction("HomeEditorMap/ToggleAllEditorCards"),
                "All editor cards: " + (ShowAllEditorCards ? "ON" : "OFF"));
        }
    }

    // Five spots per desk. The desks are taken in name order and the layout is
    // rebuilt whenever the set of desks changes.
    public const int SlotsPerDesk = 5;
    /// <summary>
    /// Ten spots, the count for two desks.
    /// </summary>
    public const int DeskSlotCount = SlotsPerDesk * 2;
    private GameObject deskSlotRoot;
    private float nextDeskNavigation;
    /// <summary>
    /// Cached TryDeskLayout result, reused in the same frame only while the cached desks still
    /// match the live ones.
    /// </summary>
    private ZoneEditor deskLayoutZone;
    private Vector3 deskLayoutCenter;
    private Vector2 deskLayoutSize;
    private Quaternion deskLayoutRotation;
    private CardStorageSurface[] deskLayoutSurfaces;
    /// <summary>
    /// Flat index across all desks: desk = slot / 5, spot = slot % 5. TryDeskLayout clamps it to
    /// the desks present.
    /// </summary>
    public int SelectedDeskSlot { get; private set; }
    public int AvailableDeskSlotCount
    {
        get
        {
            CardStorageSurface[] desks;
            // Zero when no layout exists; two desks give 10.
            return TryDeskLayout(out _, out _, out _, out desks) ? desks.Length * SlotsPerDesk : 0;
        }
    }
    /// <summary>
    /// Slot 7 gives desk index 1, the second desk.
    /// </summary>
    public int ActiveDeskIndex => SelectedDeskSlot / SlotsPerDesk;

    /// <summary>
    /// Slot 7 gives "Desk 2 · " followed by the name at index 2.
    /// </summary>
    private static string DeskSlotLabel(int slot) => "Desk " + (slot / SlotsPerDesk + 1)
        + " · " + DeskSlotNames[slot % SlotsPerDesk];
    public static bool IsDeskCard(CardID card)
    {
        // Desk props are detected by the desk surface and editor type rather
        // than by a single catalog category.
        return IsSurfaceDecoration(card)
            && card.canPlaceIndoors
            && card.SupportsEditorSurface(CardID.EditorSurface.Desk)
            && card.cardTypes != null
            && card.cardTypes.Contains(CardID.CardType.Editor);
    }

    // A desk is an active tabletop in the HQ interior that accepts decorations
    // or belongs to the furniture group.
    public static bool IsCenterDeskSurface(CardStorageSurface surface)
    {
        // Null, non-tabletop and inactive surfaces never count.
        if (surface == null || !surface.IsTabletop || !surface.isActiveAndEnabled)
            return false;
        PlacedObject prop = surface.GetComponent<PlacedObject>();
        HQWallPhotoDisplay display = HQWallPhotoDisplay.Instance;
        // The surface must also be among the placed objects of the wall-photo display's interior;
        // a missing display or interior makes this false.
        return (surface.AcceptsEditorDecorations
                || prop?.cardID?.editorGroup == CardID.EditorGroup.Furniture)
            && display?.interior != null && display.interior.placedObjects.Contains(surface.gameObject);
    }

    /// Opens the desk route from an interacted desk and selects the first spot
    /// of that desk.
    public bool TryEnterDeskFromTarget(GameObject target)
    {
        // Targets inside a storage box are rejected here; only desk surfaces go on.
        if (target == null || target.GetComponentInParent<CardStorageBox>() != null
            || !IsCenterDeskSurface(target.GetComponentInParent<CardStorageSurface>()))
            return false;
        // Returns true once the target is a desk, even when entering fails; the failure is shown
        // as status text instead.
        if (!TryEnterDeskMode(out string failure)) SetEditorStatus(failure);
        else if (TryDeskLayout(out _, out _, out _, out CardStorageSurface[] desks))
        {
            // Uses the name-sorted desk order, so the third desk selects slot 10, its first spot.
            int desk = System.Array.IndexOf(desks, target.GetComponentInParent<CardStorageSurface>());
            if (desk >= 0) SelectDeskSlot(desk * SlotsPerDesk);
        }
        return true;
    }

    public bool TryEnterDeskMode(out string failure)
    {
        failure = null;
        ZoneEditor hq = allZones.FirstOrDefault(z => z != null && z.zoneID == "HQInterior");
        if (hq == null || !IsZoneUnlocked(hq))
        { failure = "Unlock HQ3 to edit your desk."; return false; }
        // Never steal the session from an unsaved ordinary edit mode.
        if (isEditorOpen && currentZone != hq)
        { failure = "Leave the current editing area first."; return false; }
        RegisterAuthoredFloorFurniture();
        if (!TryDeskLayout(out _, out _, out _, out _))
        { failure = "Place a table in HQ before editing desk accessories."; return false; }
        // The previous category is kept so it can be restored if entering the area fails.
        FurnitureCategory category = InventoryCategory;
        SetInventoryCategory(FurnitureCategory.Desk);
        SelectedDeskSlot = 0;
        if (!TryEnterAreaFromFieldGuide(hq, out failure)) { SetInventoryCategory(category); return false; }
        // Hides the guides, closes the catalog and switches to the HQ zone camera.
        hq.interiorView?.ConfigureGuideVisibility(false, false);
        CloseCatalog(); ActivateZoneCamera(hq);
        SetEditorStatus("DESK · Five spots per desk. Choose a spot, then a desk card.");
        return true;
    }

    private bool TryDeskLayout(out Vector3 center, out Vector2 size, out Quaternion rotation, out CardStorageSurface[] surfaces)
    {
        // Outputs start at defaults so every early false leaves them set; surfaces is assigned on
        // every path below.
        center = default; size = default; rotation = Quaternion.identity;
        // Prefers the current zone when it is HQ, otherwise looks HQ up by its ID.
        ZoneEditor hq = currentZone;
        if (hq == null || hq.zoneID != "HQInterior")
            hq = allZones.FirstOrDefault(z => z != null && z.zoneID == "HQInterior");
        // Count the live desks so the cached layout is rebuilt when one is
        // added or removed.
        int liveDesks = 0;
        if (hq != null) foreach (GameObject placed in hq.placedObjects)
                if (placed != null && placed.TryGetComponent<CardStorageSurface>(out CardStorageSurface s)
                        && IsCenterDeskSurface(s)) liveDesks++;
        // The cache holds only for the same zone, a non-empty desk list and the same desk count;
        // the loop below also requires each cached desk to still be a live desk placed in HQ.
        bool cacheValid = deskLayoutZone == hq && hq != null && deskLayoutSurfaces != null
            && deskLayoutSurfaces.Length > 0 && deskLayoutSurfaces.Length == liveDesks;
        if (cacheValid) foreach (CardStorageSurface surface in deskLayoutSurfaces)
                if (!IsCenterDeskSurface(surface) || !hq.placedObjects.Contains(surface.gameObject))
                { cacheValid = false; break; }
        // Same frame and still valid: return the cached values without recomputing.
        if (deskLayoutFrame == Time.frameCount && cacheValid)
        { center = deskLayoutCenter; size = deskLayoutSize; rotation = deskLayoutRotation; surfaces = deskLayoutSurfaces; return true; }

        // A valid cache keeps its desk order in later frames. Otherwise desks are rebuilt with
        // nulls dropped, duplicates removed and ordinal name order, so desk indices do not depend
        // on placement order.
        if (cacheValid) surfaces = deskLayoutSurfaces;
        else surfaces = hq == null ? Array.Empty<CardStorageSurface>()
            : hq.placedObjects.Where(o => o != null).Select(o => o.GetComponent<CardStorageSurface>())
                .Where(IsCenterDeskSurface).Distinct().OrderBy(s => s.name, StringComparer.Ordinal).ToArray();
        if (surfaces.Length == 0) return false;
        // Each corner is brought into the first desk's local frame, so the bounding box is aligned
        // with that desk.
        rotation = surfaces[0].PlacementRotation; // one desk and its render basis
        Quaternion back = Quaternion.Inverse(rotation);
        // y stays 0 so the box is flat; the height is kept separately as the mean of the area
        // centres. Tops at 0.75 and 0.79 give 0.77.
        Vector3 min = new(float.PositiveInfinity, 0f, float.PositiveInfinity);
        Vector3 max = new(float.NegativeInfinity, 0f, float.NegativeInfinity);
        float height = 0f;
        foreach (CardStorageSurface surface in surfaces)
        {
            // A single desk without a decoration area fails the whole layout.
            if (!surface.TryDecorationArea(out Vector3 areaCenter, out Vector2 areaHalf, out Quaternion areaRotation)) return false;
            height += areaCenter.y / surfaces.Length;
            for (int corner = 0; corner < 4; corner++)
            {
                // Bit 0 of corner picks −x or +x and bit 1 picks −z or +z, so 0 to 3 cover all
                // four corners.
                Vector3 local = back * (areaCenter + areaRotation * new Vector3(
                    (corner & 1) == 0 ? -areaHalf.x : areaHalf.x, 0f, (corner & 2) == 0 ? -areaHalf.y : areaHalf.y));
                min = Vector3.Min(min, local); max = Vector3.Max(max, local);
            }
        }
        // The box midpoint is rotated back to world space.
        center = rotation * ((min + max) * .5f); center.y = height;
        size = new Vector2(max.x - min.x, max.z - min.z);
        deskLayoutFrame = Time.frameCount; deskLayoutZone = hq; deskLayoutCenter = center;
        deskLayoutSize = size; deskLayoutRotation = rotation; deskLayoutSurfaces = surfaces;
        // Keeps the selection in range after a desk disappears: slot 9 with one desk left becomes
        // 4.
        SelectedDeskSlot = Mathf.Clamp(SelectedDeskSlot, 0, surfaces.Length * SlotsPerDesk - 1);
        // Layouts narrower than 0.2 on either axis report failure.
        return size.x > .2f && size.y > .2f;
    }

    public bool TryDeskSlot(int slot, out Vector3 center, out Vector2 size, out Quaternion rotation)
    {
        center = default; size = default; rotation = Quaternion.identity;
        if (slot < 0 || !TryDeskLayout(out _, out _, out rotation, out CardStorageSurface[] desks)
            || slot >= desks.Length * SlotsPerDesk) return false;
        // The rotation output is replaced by the chosen desk's own area rotation.
        if (!desks[slot / SlotsPerDesk].TryDecorationArea(out Vector3 deskCenter, out Vector2 deskHalf, out rotation))
            return false;
        // With a 1.0 by 0.6 tabletop, slot 7 is desk 1, spot 2. It sits at x = 0.36, z = 0.15 and
        // measures 0.20 by 0.22. Spot 4, the lamp, sits at the centre and measures 0.36 by 0.52.
        Vector2 full = deskHalf * 2f; int which = slot % SlotsPerDesk;
        bool lamp = which == SlotsPerDesk - 1;
        // Spots 0 and 1 take −x, 2 and 3 take +x; even spots take +z, odd spots −z.
        float x = lamp ? 0f : (which < 2 ? -.36f : .36f) * full.x;
        float z = lamp ? 0f : (which % 2 == 0 ? .25f : -.25f) * full.y;
        center = deskCenter + rotation * new Vector3(x, 0f, z);
        // The lamp owns the tabletop centre; the other spots sit in the four
        // corners, with a small gap between spots.
        size = new Vector2(full.x * (lamp ? .44f : .28f) - .08f,
            full.y * (lamp ? 1f : .50f) - .08f);
        return true;
    }

    private int DeskSlotAt(Vector3 point, bool centered)
    {
        // Spots are tested in index order and the first match wins.
        int slots = AvailableDeskSlotCount;
        for (int slot = 0; slot < slots; slot++)
        {
            if (!TryDeskSlot(slot, out Vector3 center, out Vector2 size, out Quaternion rotation)) continue;
            Vector3 local = Quaternion.Inverse(rotation) * (point - center);
            // Centred mode accepts only points within 0.12 of a spot centre; otherwise the spot's
            // full half-size is used.
            if (Mathf.Abs(local.x) < (centered ? .12f : size.x * .5f)
                && Mathf.Abs(local.z) < (centered ? .12f : size.y * .5f)) return slot;
        }
        return -1;
    }
    public int DeskSlotForItem(GameObject item)
    {
        // Only props whose card passes IsDeskCard can have a spot.
        if (item == null || !IsDeskCard(item.GetComponent<PlacedObject>()?.cardID)) return -1;
        Bounds bounds = HQWallFurnitureFacing.BoundsOf(item);
        int slot = DeskSlotAt(bounds.center, true);
        // Try the spot centre first, then the whole spot area.
        if (slot < 0) slot = DeskSlotAt(bounds.center, false);
        // The item's bottom must also be within 0.4 of the spot height, so a desk card elsewhere
        // in the room with a matching footprint is not counted.
        return slot >= 0 && TryDeskSlot(slot, out Vector3 c, out _, out _)
            && Mathf.Abs(bounds.min.y - c.y) < .4f ? slot : -1;
    }
    private GameObject DeskOccupant(int slot, GameObject ignore = null)
    {
        // Returns null without a current zone; otherwise the first active placed prop, other than
        // ignore, that maps to this spot.
        return currentZone?.placedObjects.FirstOrDefault(o => o != null
            && o != ignore && o.activeInHierarchy
            && o.GetComponent<PlacedObject>()?.isPlaced == true
            && DeskSlotForItem(o) == slot);
    }
    private bool TryDeskSupport(GameObject item, int slot, out CardStorageSurface support, out Vector3 position,
        bool checkOccupied = true)
    {
        // The position output defaults to the item's current position.
        support = null; position = item != null ? item.transform.position : default;
        // checkOccupied false skips the occupancy test; the item itself is ignored so it never
        // blocks its own spot.
        if (item == null || !IsDeskCard(item.GetComponent<PlacedObject>()?.cardID)
            || !TryDeskSlot(slot, out Vector3 center, out Vector2 half, out Quaternion rotation)
            || checkOccupied && DeskOccupant(slot, item) != null) return false;
        Bounds shape = HQWallFurnitureFacing.BoundsOf(item);
        // Half-width of the item's axis-aligned bounds along a direction: the sum of each |axis
        // component| times the matching extent. An axis of (0, 0, 1) gives extents.z.
        float HalfExtent(Vector3 axis) => Mathf.Abs(axis.x) * shape.extents.x
            + Mathf.Abs(axis.y) * shape.extents.y + Mathf.Abs(axis.z) * shape.extents.z;
        Vector3 axisX = rotation * Vector3.right, axisZ = rotation * Vector3.forward;
        float dx = HalfExtent(axisX), dz = HalfExtent(axisZ);
        // The item's footprint on the desk axes must fit within the spot size.
        if (dx * 2f > half.x || dz * 2f > half.y) return false;
        if (!TryDeskLayout(out _, out _, out _, out CardStorageSurface[] desks)) return false;
        CardStorageSurface selectedDesk = desks[slot / SlotsPerDesk];
        // Syncs transforms so the raycasts see positions moved earlier this frame, such as the
        // snap in SnapDeskPreview.
        Physics.SyncTransforms();
        float highest = float.NegativeInfinity, lowest = float.PositiveInfinity;
        for (int corner = 0; corner < 4; corner++)
        {
            // Take the nearest storage surface under each corner, skipping the
            // tabletops of other desks.
            RaycastHit hit = Physics.RaycastAll(center + axisX * ((corner & 1) == 0 ? -dx : dx)
                    + axisZ * ((corner & 2) == 0 ? -dz : dz) + Vector3.up * .4f,
                Vector3.down, 1.2f, ~0, QueryTriggerInteraction.Ignore)
                .Where(hitInfo => {
                    CardStorageSurface surface = hitInfo.collider == null ? null
                        : hitInfo.collider.GetComponentInParent<CardStorageSurface>();
                    return surface != null && (!surface.IsTabletop || surface == selectedDesk);
                })
                .OrderBy(h => h.distance).FirstOrDefault();
            // Any corner with no surface under it fails the placement.
            if (hit.collider == null) return false;
            // The support reported is the surface found under the first corner.
            support ??= hit.collider.GetComponentInParent<CardStorageSurface>();
            highest = Mathf.Max(highest, hit.point.y); lowest = Mathf.Min(lowest, hit.point.y);
        }
        // All four corner hits must lie within 0.06 of each other in height.
        if (highest - lowest > .06f) return false;
        // Centres the bounds on the spot and rests the bottom 0.01 above the highest hit. With
        // highest 0.76 and a bounds bottom of 0.70, the item rises by 0.07.
        position = item.transform.position + new Vector3(center.x - shape.center.x,
            highest + .01f - shape.min.y, center.z - shape.center.z);
        return true;
    }
    private void PrepareDeskPreview(GameObject item, bool existing)
    {
        // Existing props adopt the spot they already occupy; new previews keep the selected spot
        // and get a fresh rotation.
        int slot = existing ? DeskSlotForItem(item) : -1;
        if (slot >= 0) SelectedDeskSlot = slot;
        if (!existing && TryDeskSlot(SelectedDeskSlot, out Vector3 center, out _, out Quaternion rotation))
        {
            if (HQWallFurnitureFacing.IsFrame(item))
            {
                // Frames turn to face the player on the horizontal plane; with no player, or one
                // within 0.1 horizontally, they keep the desk rotation.
                Vector3 toPlayer = playerMovement.Instance != null
                    ? Vector3.ProjectOnPlane(playerMovement.Instance.transform.position - center, Vector3.up)
                    : Vector3.zero;
                if (toPlayer.sqrMagnitude > .01f) rotation = Quaternion.LookRotation(toPlayer, Vector3.up);
                HQDeskFrame.Prepare(item, rotation, true);
            }
            else item.transform.rotation = SurfaceDecorationRotation(
                item.GetComponent<PlacedObject>().cardID, rotation);
        }
        // Both new and existing previews end by snapping to the selected spot.
        SnapDeskPreview(item);
    }
    private void SnapDeskPreview(GameObject item)
    {
        if (item == null || !TryDeskSlot(SelectedDeskSlot, out Vector3 center, out _, out _)) return;
        Bounds shape = HQWallFurnitureFacing.BoundsOf(item);
        // Moves the item first to the spot centre, 0.01 above spot height, and keeps that position
        // when no support is found.
        item.transform.position += new Vector3(center.x - shape.center.x,
            center.y + .01f - shape.min.y, center.z - shape.center.z);
        // TryDeskSupport runs with its occupancy check, so an occupied spot leaves the centred
        // fallback in place.
        if (TryDeskSupport(item, SelectedDeskSlot, out _, out Vector3 position)) item.transform.position = position;
    }

    public const float FloorGridStep = 0.1f;
    private GameObject floorSnapTarget;
    private Vector3 floorSnapRawPosition;
    private Vector3 floorSnapAppliedPosition;
    private bool hqFieldsModeActive;
    private int hqFieldsViewIndex;
    private WallView exteriorCameraSide;
    private CinemachineCamera exteriorFramedCamera;
    private bool hasExteriorCameraPose;
    private WallView exteriorPoseSide;
    private Vector3 exteriorPosePosition;
    private Quaternion exteriorPoseRotation;
    private LensSettings exteriorPoseLens;
    private GameObject itemPressTarget;
    private bool itemPressConsumed;
    private Vector3 furnitureCameraCenter;
    private float furnitureCameraDistance;
    private float furnitureCameraYaw;
    private float furnitureCameraPitch;
    private float furnitureCameraBaseYaw;
    private float statusUntil;
    private bool restoreCatalogIndex;
    private float nextFocusNavigation;
    private HomeEditorItemMenu itemMenu;
    private GameObject itemMenuTarget;
    private bool cameraViewOverride;
    public ZoneEditor currentZone;
    private int currentZoneIndex;
    [Header("Camera Control")]
    private bool isCameraControlActive;
    private float camYaw;
    private float camPitch;
    public bool isEditorOpen;
    private bool fieldGuidePreviewSession;

        public GameObject pictureFrameHUD;
        public TextMeshProUGUI InventoryHandLabel;

        /// <summary>
        /// Interior framing cameras used while Editing Mode is open.
        /// </summary>
        public GameObject[] CameraEditorFramingShow;
        public GameObject PlayerBaseEditorCam;
        public GameObject HQEditorCamLeft;
        public GameObject HQEditorCamRight;

        public BoxCollider PlayerBaseColliderBounds;
        public BoxCollider LeftHQColliderBounds;
        public BoxCollider RightHQColliderBounds;

        [Header("Spawn")]
        public Transform EditorSpawnPoint;

        private GameObject selectedPlacedObject;
        private GameObject currentObject;
        private CardID pendingCard;
        private int quantityBeforePreview;

        // Ghost starting state — allows full cancel restore for existing items.
        private Vector3 editStartPosition;
        private Quaternion editStartRotation;

        private GameObject wallSnapTarget;
        private Vector3 wallSnapRawPosition;
        private Vector3 wallSnapAppliedPosition;

        // True when editing an already-placed (committed) zone item.
        private bool editingExisting = false;

        public bool isEditing = false;
        private bool showBounds;
        public GameObject ObjOutline;

        private HomeEditorControlsHUD controlsHUD;

        /// <summary>
        /// -1 means no placement has started; Time.frameCount never has that value.
        /// </summary>
        private int placementStartFrame = -1;
        private GameObject pendingDeleteObject;
        private GameObject pendingDeleteCard;
        /// <summary>
        /// -1 means no delete request; no frame has that number.
        /// </summary>
        private int deleteRequestedFrame = -1;
        /// <summary>
        /// -1 lies below any Time.time value, so no confirmation window is open at start.
        /// </summary>
        private float deleteConfirmUntil = -1f;
        private HomeEditorDeleteNotice deleteNotice;
        public const float ControllerDeleteHoldSeconds = 1f;
        private bool controllerDeleteHoldConsumed;
        private GameObject controllerDeleteHoldCard;
    private float decorationAimHeight;

    private GameObject exteriorPotNavigationTarget;
    private float exteriorPotRepeatAt;
    private bool exteriorPotNavigationHeld;
    private Vector3 wallStorageAim;
    private GameObject wallStorageTarget;
    private float wallStorageShelfSwitchAt;
}
