/*
 * Handles editing the HQ exterior and switching between HQ views. Static checks sort cards into
 * exterior ground items and exterior wall items. View and side changes go through
 * SwitchEditorZone, then set the inventory category and wall view. Widening the garden collider
 * over the house and side lots is what the overview and front-garden framing use. Several fields
 * carry state between calls: the current side lives in ExteriorEditingWall, hqFieldsViewIndex
 * tracks the field view, and a cached exterior camera pose is reused until the framed side
 * changes. Ground items are also clamped into a strip in front of the edited side.
 */
using System.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Controls the Editor Mode used for placing homes, furniture, or base layouts.
/// </summary>
public partial class HomeEditorManager : MonoBehaviour
{
    /// <summary>
    /// True for cards that can be placed while editing the HQ exterior:
    /// ground items, window planters, exterior wall items, and wall shelves
    /// or flower pots that allow indoor placement.
    /// </summary>
    public static bool IsExteriorEditorCard(CardID card)
    {
        // A null card, or one without editor placement rules, is rejected before any group or
        // surface check.
        if (card == null || !card.HasEditorPlacementRules) return false;
        // The first three branches require AllowsEditorEnvironment(false), while wall shelves and
        // the named pots require AllowsEditorEnvironment(true). Ground items must also support the
        // FloorOrGround surface.
        return (IsExteriorGroundCard(card)
                && card.AllowsEditorEnvironment(false)
                && card.SupportsEditorSurface(CardID.EditorSurface.FloorOrGround))
            || (card.editorGroup == CardID.EditorGroup.WindowPlanters
                && card.AllowsEditorEnvironment(false))
            || (card.editorGroup == CardID.EditorGroup.ExteriorWallItems
                && card.AllowsEditorEnvironment(false))
            || ((card.editorGroup == CardID.EditorGroup.WallShelves
                || IsExteriorFlowerPot(card))
                && card.AllowsEditorEnvironment(true));
    }

    /// <summary>The HQ's exterior flower pots.</summary>
    public static bool IsExteriorFlowerPot(CardID card)
        => card?.editorPrefab != null
        && (card.editorPrefab.name == "CirclePot" || card.editorPrefab.name == "SquarePot"
            || card.editorPrefab.name == "ClayPot");

    /// <summary>True for the HQ mailbox card.</summary>
    public static bool IsHQMailboxCard(CardID card)
        => card != null && card.editorPrefab != null && card.editorPrefab.name == "MailBox";

    /// <summary>Turns the HQ mailbox to face away from the nearest exterior wall.</summary>
    public static bool FaceHQMailboxOutward(GameObject item)
    {
        // An item without a PlacedObject yields a null card, which the mailbox test rejects.
        CardID card = item != null ? item.GetComponent<PlacedObject>()?.cardID : null;
        if (!IsHQMailboxCard(card))
        {
            return false;
        }

        HomeEditorManager manager = HomeEditorManager.Instance;
        Vector3 outward;
        Bounds bounds = HQWallFurnitureFacing.BoundsOf(item);
        Vector3 center = bounds.center;
        // While this mailbox is the object being edited in HQ exterior mode, only the current
        // editing wall is considered. Otherwise every side in ExteriorWallCycle competes.
        var walls = manager != null && manager.IsHQExteriorEditing && manager.EditingObject == item
            ? new[] { manager.ExteriorEditingWall }
            : ExteriorWallCycle;
        // Picks the wall whose surface plane lies closest to the item's bounds centre, measured as
        // absolute distance along the wall normal. Walls without a surface rank at infinity. For
        // example, a centre 1 unit from the back plane and 4 from a side plane picks the back
        // wall. If that wall has no surface, the rotation is left unchanged.
        if (!HQWallFurnitureFacing.TrySurface(
            walls.OrderBy(v => HQWallFurnitureFacing.TrySurface(v, out Vector3 p, out Vector3 normal)
                ? Mathf.Abs(Vector3.Dot(center - p, normal)) : float.PositiveInfinity).First(),
            out _, out outward))
        {
            return false;
        }

        // Faces the outward normal, then applies the prefab's own local rotation so the model's
        // authored offset is kept.
        item.transform.rotation = Quaternion.LookRotation(outward, Vector3.up) * card.editorPrefab.transform.localRotation;
        return true;
    }

    /// <summary>Ground items placed outside: bushes and the mailbox.</summary>
    public static bool IsExteriorGroundCard(CardID card)
        => IsBushCard(card) || IsHQMailboxCard(card);

    /// <summary>Shows the small chevron cycler only on the designated HQ room.</summary>
    public bool HasHQViewSelector
    {
        get { return IsHQSelectorDestination(currentZone); }
    }

    /// <summary>Current HQ presentation.</summary>
    public HQViewMode CurrentHQView
    {
        get
        {
            // Precedence is fixed: active field navigation wins, then the player camp, then the
            // zone and inventory flags. An exterior wall inventory also reports HQFields.
            if (IsHQFieldsNavigationActive) return HQViewMode.HQFields;
            if (IsPlayerCamp) return HQViewMode.PlayerCamp;
            return IsHQFieldZone(currentZone) || UsesExteriorWallInventory ? HQViewMode.HQFields
                : UsesWallInventory ? HQViewMode.Wall
                : (UsesDeskInventory ? HQViewMode.Desk : HQViewMode.TopDown);
        }
    }

    /// <summary>True for Nature cards whose prefab name contains "bush".</summary>
    public static bool IsBushCard(CardID card)
        => card != null && card.editorPrefab != null && card.editorGroup == CardID.EditorGroup.Nature
        && card.editorPrefab.name.IndexOf("bush", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>True when the zone behind the view exists, is active and is unlocked.</summary>
    public bool CanSelectHQView(HQViewMode mode)
    {
        // The player camp is found by its zoneID and the fields view maps to HQGardenZone. Desk,
        // Wall and TopDown all resolve to the HQ interior zone.
        ZoneEditor target = mode == HQViewMode.PlayerCamp
            ? allZones.FirstOrDefault(z => z != null && z.zoneID == "PlayerBaseEditorZone")
            : mode == HQViewMode.HQFields ? HQGardenZone
            : HQWallPhotoDisplay.Instance?.interior;
        // A zone that is inactive in the hierarchy or still locked makes the view unselectable.
        return target != null && target.gameObject.activeInHierarchy && IsZoneUnlocked(target);
    }

    /// <summary>Switches the editor to the requested HQ view.</summary>
    public bool SelectHQView(HQViewMode mode)
    {
        // These guards return false without any status message, unlike the unlock and access
        // failures below.
        if (!isEditorOpen || !HasHQViewSelector || CardenPauseMenu.IsPaused || DeleteConfirmationPending
            || (systemManager.Instance != null && systemManager.Instance.IsFieldGuideVisible))
            return false;
        if (!CanSelectHQView(mode))
        {
            SetEditorStatus("That editing area is not unlocked yet.");
            return false;
        }
        // The garden collider is widened before the target is resolved and switched to, so it
        // already covers the house and side lots when the fields view opens.
        if (mode == HQViewMode.HQFields) PrepareExteriorGardenBounds();

        ZoneEditor interior = HQWallPhotoDisplay.Instance?.interior;
        ZoneEditor target = mode == HQViewMode.PlayerCamp
            ? allZones.FirstOrDefault(z => z != null && z.zoneID == "PlayerBaseEditorZone")
            : mode == HQViewMode.HQFields ? HQGardenZone : interior;
        if (target == null || !CanAccessZone(target))
        {
            SetEditorStatus("This HQ editing area is not available yet.");
            return false;
        }
        // The zone is switched only when it differs. A failed switch returns before any view or
        // mode state below is touched.
        if (currentZone != target && !SwitchEditorZone(target))
            return false;

        // Each selection restarts the field views at index 0, the garden.
        hqFieldsModeActive = mode == HQViewMode.HQFields;
        hqFieldsViewIndex = 0;
        CloseCatalog();
        if (mode == HQViewMode.Desk)
        {
            // Desk entry can fail after the zone switch above has already happened. That switch is
            // not undone; only the status is shown.
            if (!TryEnterDeskMode(out string status))
            {
                SetEditorStatus(status);
                return false;
            }
        }
        else if (mode == HQViewMode.HQFields)
        {
            SetInventoryCategory(FurnitureCategory.All);
            SetWallView(WallView.Room);
        }
        else if (mode == HQViewMode.PlayerCamp)
        {
            SetInventoryCategory(FurnitureCategory.All);
            SetWallView(WallView.Room);
        }
        else
        {
            SetInventoryCategory(FurnitureCategory.All);
            // This branch handles Wall and TopDown. Guides are shown for Wall and hidden for
            // TopDown.
            target.interiorView?.ConfigureGuideVisibility(
                mode != HQViewMode.TopDown, mode != HQViewMode.TopDown);
            SetWallView(mode == HQViewMode.Wall ? WallView.Back : WallView.Room);
        }
        SetOptionsFocus(false);
        // Only the fields view activates the zone camera here.
        if (mode == HQViewMode.HQFields) ActivateZoneCamera(currentZone);
        GetComponent<HQWallItemSelection>()?.RefreshItems();
        return true;
    }

    /// <summary>Steps through the HQ field views: the garden, then the left and right zones.</summary>
    public bool CycleHQFieldsView(int direction)
    {
        if (!IsHQFieldsNavigationActive || direction == 0) return false;
        // The indices mean 0 garden, 1 LeftZone and 2 HQRight. Adding 2 modulo 3 steps backward
        // without going negative. From 0 with direction -1: (0+2)%3 = 2. From 2 with +1: (2+1)%3 =
        // 0.
        int next = (hqFieldsViewIndex + (direction > 0 ? 1 : 2)) % 3;
        int previous = hqFieldsViewIndex;
        // The new index is stored before the zone switch. It is restored at the failure exit, so a
        // failed step keeps the previous view index.
        hqFieldsViewIndex = next;
        bool committed;
        if (next == 0)
        {
            ZoneEditor zone = HQGardenZone;
            committed = zone != null && (currentZone == zone || SwitchEditorZone(zone));
            if (committed)
            {
                SetInventoryCategory(FurnitureCategory.All);
                SetWallView(WallView.Room);
            }
        }
        else
        {
            // Index 1 looks up "LeftZone" and index 2 looks up "HQRight" by zoneID.
            ZoneEditor photoDisplay = allZones.FirstOrDefault(z => z != null
                && z.zoneID == (next == 1 ? "LeftZone" : "HQRight"));
            committed = photoDisplay != null && (currentZone == photoDisplay || SwitchEditorZone(photoDisplay));
            if (committed)
            {
                SetInventoryCategory(FurnitureCategory.All);
                SetWallView(WallView.Room);
            }
        }

        if (!committed)
        {
            hqFieldsViewIndex = previous;
            return false;
        }
        SetOptionsFocus(false);
        ActivateZoneCamera(currentZone);
        // Resets the Cinemachine brain's state after the new zone camera is activated.
        Camera.main?.GetComponent<Unity.Cinemachine.CinemachineBrain>()?.ResetState();
        GetComponent<HQWallItemSelection>()?.RefreshItems();
        return true;
    }

    // Overview keeps the declared HQ platform visible as one continuous grid.
    private void FrameHQFieldsCamera(CinemachineCamera camera)
    {
        // A missing zone or collider leaves zero-size default bounds, which the size check below
        // rejects.
        Bounds bounds = currentZone?.zoneBounds != null ? currentZone.zoneBounds.bounds : default;
        // Gives the half-size of the bounds along an axis. For extents (10,1,5) and axis (0,0,1)
        // it returns 5.
        float Extent(Vector3 axis) => Vector3.Dot(bounds.extents,
            new Vector3(Mathf.Abs(axis.x), Mathf.Abs(axis.y), Mathf.Abs(axis.z)));
        if (camera == null || bounds.size.sqrMagnitude < 0.001f) return;

        // Free look, lock and side offset are cleared so the overview starts from a fixed pose.
        FurnitureFreeLook = false;
        FurnitureCameraLocked = false;
        FurnitureCameraSide = 0;
        furnitureCameraBaseYaw = 0f;
        // The base yaw looks against the back wall's outward normal. Field views 1 and 2 turn it
        // by +90 and -90 degrees.
        if (HQWallFurnitureFacing.TrySurface(WallView.Back, out _, out Vector3 outward))
            furnitureCameraBaseYaw = Quaternion.LookRotation(-outward, Vector3.up).eulerAngles.y;
        if (hqFieldsViewIndex != 0) furnitureCameraBaseYaw += hqFieldsViewIndex == 1 ? 90f : -90f;
        furnitureCameraYaw = furnitureCameraBaseYaw;
        furnitureCameraPitch = 70f;
        furnitureCameraCenter = bounds.center;
        Quaternion orientation = Quaternion.Euler(FurnitureDefaultPitch, furnitureCameraBaseYaw, 0f);
        Vector3 screenRight = orientation * Vector3.right;
        Vector3 screenUp = orientation * Vector3.up;
        // Aspect is floored at 0.5 and falls back to 16:9 when there is no main camera.
        float aspect = Camera.main != null ? Mathf.Max(0.5f, Camera.main.aspect) : 16f / 9f;
        // The size covers the half-height and the aspect-scaled half-width, then adds an 18%
        // margin plus 1. Example: up extent 8, right extent 20, aspect 16/9 gives max(8, 11.25) =
        // 11.25, then 11.25*1.18+1 = 14.275.
        float orthoSize = Mathf.Max(Extent(screenUp), Extent(screenRight) / aspect) * 1.18f + 1f;
        LensSettings lens = LensSettings.Default;
        lens.FieldOfView = 50f;
        lens.OrthographicSize = orthoSize;
        lens.NearClipPlane = 0.05f;
        lens.ModeOverride = LensSettings.OverrideModes.Perspective;
        camera.Lens = lens;
        // Distance fits that half-height inside half the 50 degree field of view, then adds the
        // depth extent so the nearest face sits at that distance. For 14.275 this is about
        // 14.275/0.466 = 30.6 plus the forward extent.
        furnitureCameraDistance = orthoSize
            / Mathf.Tan(lens.FieldOfView * 0.5f * Mathf.Deg2Rad)
            + Extent(orientation * Vector3.forward);
        Vector3 position = furnitureCameraCenter - orientation * Vector3.forward * furnitureCameraDistance;
        camera.transform.SetPositionAndRotation(position, orientation);
        // The pose is forced and the previous state is marked invalid, so the camera moves
        // straight to this pose.
        camera.ForceCameraPosition(position, orientation);
        camera.PreviousStateIsValid = false;
    }

    /// <summary>
    /// Computes a pose that views one exterior side from outside and caches it. Returns false when
    /// the camera, HQ display, house bounds, back wall or side plane is missing.
    /// </summary>
    private bool FrameExteriorWallCamera(CinemachineCamera camera, WallView view)
    {
        if (camera == null)
        {
            return false;
        }
        // A pose computed for this side is reused unchanged until the framed side changes.
        if (hasExteriorCameraPose && exteriorPoseSide == view)
        {
            // The cached lens is restored along with the position and rotation.
            camera.Lens = exteriorPoseLens;
            camera.transform.SetPositionAndRotation(exteriorPosePosition, exteriorPoseRotation);
            camera.ForceCameraPosition(exteriorPosePosition, exteriorPoseRotation);
            return true;
        }

        HQWallPhotoDisplay hqDisplay = HQWallPhotoDisplay.Instance;
        if (camera == null || hqDisplay?.interior?.zoneBounds == null || hqDisplay.BackWall == null
            || !TryExteriorGardenPlane(view, out Vector3 wallPoint, out Vector3 outward))
            return false;

        Bounds house = hqDisplay.interior.zoneBounds.bounds;
        Vector3 horizontal = Vector3.Cross(Vector3.up, outward).normalized;
        // The house half-width measured along the framed side's horizontal axis.
        float verticalFovToHorizontalFovRatio = Mathf.Abs(Vector3.Dot(house.extents,
            new Vector3(Mathf.Abs(horizontal.x), 0f, Mathf.Abs(horizontal.z))));
        // The target lies on the side's plane, slid sideways to line up with the house centre.
        Vector3 target = wallPoint + horizontal * Vector3.Dot(house.center - wallPoint, horizontal);
        float floor = house.min.y, top = hqDisplay.BackWall.bounds.max.y;
        // Include the rendered body parts of the house when choosing the framed height.
        if (hqDisplay.hq3 != null)
        {
            // Only direct children of hq3 named with the "Body_" prefix count. Their renderers are
            // included even when inactive.
            foreach (Transform part in hqDisplay.hq3.transform)
            {
                if (!part.name.StartsWith("Body_", StringComparison.Ordinal)) continue;
                foreach (Renderer renderer in part.GetComponentsInChildren<Renderer>(true))
                {
                    floor = Mathf.Min(floor, renderer.bounds.min.y);
                    top = Mathf.Max(top, renderer.bounds.max.y);
                }
            }
        }
        // The target height is centred between the lowest floor and the highest top found.
        target.y = (floor + top) * 0.5f;
        const float fovHw = 0.47996554f;
        float aspect = Camera.main != null ? Mathf.Max(0.5f, Camera.main.aspect) : 16f / 9f;
        // Cover both the half height and the aspect-corrected half width.
        float fx = Mathf.Max((top - floor) * 0.5f + 2f, (verticalFovToHorizontalFovRatio + 0.65f) / aspect);
        LensSettings lens = LensSettings.Default;
        lens.FieldOfView = 55f;
        lens.NearClipPlane = 0.05f;
        camera.Lens = lens;
        float dist = fx / Mathf.Tan(fovHw);
        float camUp = 1.5f;
        // The camera sits 15% beyond the fitted distance and 1.5 units higher, then looks back at
        // the target, which tilts it slightly downward.
        Vector3 cpos = target + outward * (dist * 1.15f) + Vector3.up * camUp;
        Quaternion crot = Quaternion.LookRotation(target - cpos, Vector3.up);
        camera.transform.SetPositionAndRotation(cpos, crot);
        camera.ForceCameraPosition(cpos, crot);
        // These fields feed the early return above for as long as the same side is requested.
        hasExteriorCameraPose = true;
        exteriorPoseSide = view;
        exteriorPosePosition = cpos;
        exteriorPoseRotation = crot;
        exteriorPoseLens = lens;
        return true;
    }

    /// <summary>Frames the HQ front garden camera on the current exterior side.</summary>
    private void FrameHQFrontCamera(CinemachineCamera camera) => FrameExteriorGardenCamera(camera, null);

    /// <summary>The plane of one exterior side. The front lies on the house bounds,
    /// facing away from the back wall.</summary>
    public bool TryExteriorGardenPlane(WallView side, out Vector3 point, out Vector3 normal)
    {
        if (side == WallView.ExteriorFront)
        {
            // Both outputs are zeroed so the failure return leaves defined values.
            normal = point = Vector3.zero;
            ZoneEditor house = HQWallPhotoDisplay.Instance?.interior;
            if (house?.zoneBounds == null
                || !HQWallFurnitureFacing.TrySurface(WallView.Back, out _, out normal)) return false;
            Bounds b = house.zoneBounds.bounds;
            // The point is pushed from the house centre along the back surface's normal by the
            // house's horizontal half-depth. Example: centre (0,0,0), extents (5,3,4), normal
            // (0,0,-1) gives point (0,0,-4).
            point = b.center + Vector3.Dot(b.extents,
                new Vector3(Mathf.Abs(normal.x), 0, Mathf.Abs(normal.z))) * normal;
            return true;
        }
        return HQWallFurnitureFacing.TrySurface(side, out point, out normal);
    }

    /// <summary>One declared grid: the HQ lot, then both side lot zones.</summary>
    private void PrepareExteriorGardenBounds()
    {
        ZoneEditor gardenZone = HQGardenZone;
        BoxCollider interior = HQWallPhotoDisplay.Instance?.interior?.zoneBounds;
        // Needs both the garden collider and the interior collider; otherwise the garden bounds
        // stay unchanged.
        if (gardenZone?.zoneBounds == null || interior == null) return;

        Bounds gardenBounds = gardenZone.zoneBounds.bounds;
        Bounds bounds = interior.bounds;
        // Bounds.Expand grows the total size, so the house gains 6 units on each horizontal side
        // before the garden and side lots are merged in.
        bounds.Expand(new Vector3(12f, 0f, 12f));
        bounds.Encapsulate(gardenBounds.min);
        bounds.Encapsulate(gardenBounds.max);
        foreach (ZoneEditor outer in allZones.Where(z => z != null
            && (z.zoneID == "LeftZone" || z.zoneID == "HQRight")))
        {
            if (outer.zoneBounds != null) bounds.Encapsulate(outer.zoneBounds.bounds);
        }
        // Only the horizontal footprint changes; the vertical centre and height stay those of the
        // garden.
        bounds.center = new Vector3(bounds.center.x, gardenBounds.center.y, bounds.center.z);
        bounds.size = new Vector3(bounds.size.x, gardenBounds.size.y, bounds.size.z);

        BoxCollider zone = gardenZone.zoneBounds;
        // World bounds are converted back to the collider's local centre, and the size is divided
        // by the absolute lossy scale. A world width of 60 with scale x 2 gives size.x 30.
        zone.center = zone.transform.InverseTransformPoint(bounds.center);
        Vector3 lossyScale = zone.transform.lossyScale;
        zone.size = new Vector3(
            bounds.size.x / Mathf.Abs(lossyScale.x),
            bounds.size.y / Mathf.Abs(lossyScale.y),
            bounds.size.z / Mathf.Abs(lossyScale.z));
        // When the garden has no outline, it gets an inactive copy of LeftZone's outline, created
        // once.
        if (gardenZone.Outline == null)
        {
            GameObject borrowedDash = allZones
                .FirstOrDefault(z => z != null && z.zoneID == "LeftZone" && z.Outline != null)?.Outline;
            if (borrowedDash != null)
            {
                gardenZone.Outline = Instantiate(borrowedDash, gardenZone.transform);
                gardenZone.Outline.name = "HQ Fields Overview Dash";
                gardenZone.Outline.SetActive(false);
            }
        }
        if (gardenZone.Outline != null
            && gardenZone.Outline.TryGetComponent(out UnityEngine.Rendering.Universal.DecalProjector projector))
        {
            // The decal projects straight down from the combined centre, sized to the footprint,
            // with depth 2.
            projector.transform.SetPositionAndRotation(bounds.center, Quaternion.Euler(90f, 0f, 0f));
            projector.scaleMode = UnityEngine.Rendering.Universal.DecalScaleMode.ScaleInvariant;
            projector.size = new Vector3(bounds.size.x, bounds.size.z, 2f);
            TerrainDashProjection.Configure(projector);
            // The outline is visible only while the editor is open on the garden zone.
            gardenZone.Outline.SetActive(isEditorOpen && currentZone == gardenZone);
        }
    }

    /// <summary>One exact cardinal side of the physical HQ room.</summary>
    private bool SetExteriorContext(bool garden, WallView side)
    {
        // A ground context leaves the fields overview so the garden is edited one side at a time.
        if (garden) hqFieldsModeActive = false;
        PrepareExteriorGardenBounds();
        // The side is assigned before SwitchEditorZone and again after it succeeds, so the
        // requested side is the one in place on return.
        ExteriorEditingWall = side;
        // Clearing this makes the next FrameExteriorSelection call reframe.
        exteriorFramedCamera = null;
        ZoneEditor zone = garden ? HQGardenZone : HQWallPhotoDisplay.Instance?.interior;
        if (zone == null || (currentZone != zone && !SwitchEditorZone(zone))) return false;
        ExteriorEditingWall = side;
        SetInventoryCategory(FurnitureCategory.All);
        // The garden uses the Room view; the interior uses the requested side itself as its wall
        // view.
        SetWallView(zone == HQGardenZone ? WallView.Room : side);
        zone.interiorView?.ConfigureGuideVisibility(true, true);
        if (zone == HQGardenZone && TryExteriorGardenPlane(side, out Vector3 point, out Vector3 outward))
        {
            // New items spawn 2.5 units out from the side plane. The spawn height is the zone
            // floor plus minPlacementHeight plus 1.3.
            Vector3 spawn = point + outward * 2.5f;
            spawn.y = zone.zoneBounds.bounds.min.y + zone.minPlacementHeight + 1.3f;
            zone.spawnPoint.position = spawn;
        }
        return true;
    }

    /// <summary>Ordinary menu clicks get the same destination as a dragged Card.</summary>
    /// <returns>True when the requested exterior context is live.</returns>
    public bool PrepareExteriorCardContext(CardID card)
        => !IsHQExteriorEditing || SetExteriorContext(IsExteriorGroundCard(card), ExteriorEditingWall);

    /// <summary>Keeps a ground item outside the house, within the width of the edited side.</summary>
    private bool TryExteriorGroundStrip(GameObject item, out Vector3 correction, out bool fits)
    {
        float Extent(Vector3 axis, Vector3 extents)
            => Vector3.Dot(extents, new Vector3(Mathf.Abs(axis.x), 0, Mathf.Abs(axis.z)));
        correction = Vector3.zero;
        fits = false;
        // False means the strip rule does not apply here: not the front garden, in the overview,
        // or no plane or house bounds. True means correction and fits are valid.
        if (!IsHQFrontGarden || IsHQFieldsOverview
            || !TryExteriorGardenPlane(ExteriorEditingWall, out Vector3 wallPoint, out Vector3 outward)
            || HQWallPhotoDisplay.Instance?.interior?.zoneBounds == null) return false;
        Bounds bounds = ObjectBounds(item);
        EditorBushGrounding grounding = item.GetComponent<EditorBushGrounding>();
        // Bush grounding's visual bounds, when available, replace the object bounds.
        if (grounding != null && grounding.TryVisualBounds(out Bounds renderer, out _))
            bounds = renderer;
        Vector3 horizontal = Vector3.Cross(Vector3.up, outward).normalized;
        Bounds house = HQWallPhotoDisplay.Instance.interior.zoneBounds.bounds;
        // depth is the item centre's distance out from the side plane. footprint is the item's
        // half-depth along the outward direction.
        float depth = Vector3.Dot(bounds.center - wallPoint, outward);
        float footprint = Extent(outward, bounds.extents);
        float width = Vector3.Dot(bounds.center - house.center, horizontal);

        // An item wider than the house side is left where it is.
        float edgeClearance = Extent(horizontal, house.extents) - Extent(horizontal, bounds.extents) - 0.08f;
        // This path returns true with a zero correction and fits left false.
        if (edgeClearance < 0f) return true;
        // The centre is clamped so the near edge stays between 0.08 and 1.5 units from the plane.
        // Footprint 0.5 and depth 3 give destination 2.0, so correction is -1 along outward.
        float destinationDepth = Mathf.Clamp(depth, footprint + 0.08f, footprint + 1.5f);
        // Sideways, the item stays within the house half-width minus its own half-width minus
        // 0.08.
        float destinationWidth = Mathf.Clamp(width, -edgeClearance, edgeClearance);
        correction = outward * (destinationDepth - depth) + horizontal * (destinationWidth - width);
        // The item counts as fitting when the correction is under 0.001 units.
        fits = correction.sqrMagnitude < 0.000001f;
        return true;
    }

    /// <summary>Resolves the matching exterior context without breaking a within-zone drag.</summary>
    public GameObject ResolveExteriorItemContext(GameObject item)
    {
        // The item must be non-null here; its component is read directly.
        CardID card = item.GetComponent<PlacedObject>()?.cardID;
        ZoneEditor zone = IsExteriorGroundCard(card) ? HQGardenZone : HQWallPhotoDisplay.Instance?.interior;
        if (zone == currentZone) return item;

        // The position is captured before the context switch so the nearest counterpart can be
        // found afterwards.
        Vector3 position = item.transform.position;
        if (!SetExteriorContext(IsExteriorGroundCard(card), ExteriorEditingWall)) return null;
        // Returns the closest placed object with the same card in the new zone. This may be a
        // different GameObject than the one passed in, or null if none exists.
        return currentZone.placedObjects.Where(o => o != null && o.GetComponent<PlacedObject>()?.cardID == card)
            .OrderBy(o => (o.transform.position - position).sqrMagnitude).FirstOrDefault();
    }

    /// <summary>Every placed item in the HQ interior and garden zones.</summary>
    public IEnumerable<GameObject> ExteriorEditorItems()
        => new[] { HQWallPhotoDisplay.Instance?.interior, HQGardenZone }
            .Where(z => z != null).SelectMany(z => z.placedObjects)
            .Where(o => o != null).Distinct();

    /// <summary>Ground follows its new location; standing wall items follow stored placement.</summary>
    public bool OnExteriorEditingSide(GameObject item)
    {
        PlacedObject placed = item.GetComponent<PlacedObject>();
        // For non-ground items, a wall-mounted item must match the editing wall. Otherwise only a
        // CardStorageBox under a wall-mounted parent on that wall qualifies; everything else is
        // false.
        if (!IsExteriorGroundCard(placed?.cardID))
        {
            if (placed != null && placed.wallMounted)
                return placed.wallView == ExteriorEditingWall;
            PlacedObject parent = item.transform.parent?.GetComponentInParent<PlacedObject>();
            return item.GetComponent<CardStorageBox>() != null
                && parent != null && parent.wallMounted && parent.wallView == ExteriorEditingWall;
        }
        // Ground items belong to whichever side plane lies closest to their bounds centre.
        Vector3 center = ObjectBounds(item).center;
        return ExteriorWallCycle.OrderBy(
            side => TryExteriorGardenPlane(side, out Vector3 p, out Vector3 normal)
                ? Mathf.Abs(Vector3.Dot(center - p, normal)) : float.PositiveInfinity)
            .First() == ExteriorEditingWall;
    }

    /// <summary>Steps between any Card's declared sides without reloading it.</summary>
    public void CycleExteriorEditingWall(int direction)
    {
        if (direction == 0) return;
        WallView[] cycle = ExteriorWallCycle;
        // IndexOf returns -1 when the current side is not in the cycle. Going forward then gives
        // index 0; going backward with 4 sides gives (-1+3+4)%4 = 2. From index 0 backward:
        // (0+3+4)%4 = 3.
        int current = Array.IndexOf(cycle, ExteriorEditingWall);
        WallView side = cycle[(current + (direction > 0 ? 1 : cycle.Length - 1) + cycle.Length) % cycle.Length];
        // Only ExteriorFront uses the garden context; every other side uses the interior.
        bool committed = SetExteriorContext(side == WallView.ExteriorFront, side);
        if (!committed) return;
        SetOptionsFocus(false);
        GetComponent<HQWallItemSelection>()?.SelectFirstShelf();
        Camera.main?.GetComponent<CinemachineBrain>()?.ResetState();
    }

    // Frames the current exterior side; the target item does not change the view.
    private void FrameExteriorGardenCamera(CinemachineCamera camera, GameObject target)
    {
        // The bool result is discarded here.
        FrameExteriorWallCamera(camera, ExteriorEditingWall);
    }

    /// <summary>Restores the active side's ordinary inspection frame.</summary>
    public void FrameExteriorSelection(GameObject target)
    {
        // Runs only during exterior editing when the current zone has an editor camera.
        if (!IsHQExteriorEditing || currentZone?.editorCamera == null) return;
        CinemachineCamera camera = currentZone.editorCamera.GetComponent<CinemachineCamera>();
        // Skips reframing when this camera has already framed this side. SetExteriorContext clears
        // the camera so a context change reframes.
        if (camera == exteriorFramedCamera && exteriorCameraSide == ExteriorEditingWall) return;
        exteriorFramedCamera = camera;
        exteriorCameraSide = ExteriorEditingWall;
        FrameExteriorWallCamera(camera, ExteriorEditingWall);
    }

    /// <summary>True while an item press is held and has not been judged.</summary>
    public bool ItemSelectHoldActive => itemPressStarted >= 0f;

    /// <summary>Drops a pending press (inventory item delivered to the editor).</summary>
    public void CancelItemSelectHold()
    {
        itemPressTarget = null;
        // -1 marks that no press is pending, matching the ">= 0" test in ItemSelectHoldActive.
        itemPressStarted = -1f;
        itemPressConsumed = false;
    }
}
