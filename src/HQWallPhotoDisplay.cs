/*
 * Keeps two saved gallery prints pinned on an HQ back wall. It loads each pin's path and pose from
 * CardenSave and builds its sprite on one of two frame anchors, then lets the player preview,
 * move, scale, rotate, restyle, pin and unpin prints. All placement maths runs in a 2D wall space,
 * with x along the wall and y as height from WallOrigin, converted by ToWallPoint and
 * FromWallPoint; validity combines the back-wall bounds, placed map cards and the other pin. A
 * preview is opened by BeginPlacementPreview or BeginExistingPhotoPreview, driven by
 * SetPreviewPosition, SetPreviewScale and RotatePreview, and closed by EndPlacementPreview, which
 * puts back an uncommitted anchor pose. Edits to committed pins pass before/after PhotoEditState
 * snapshots to HomeEditorManager, and TryApplyPhotoHistory replays them only when the live pin
 * still matches.
 */
using System;
using System.Collections;
using System.Linq;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.SceneManagement;

/// Places one saved print on each empty frame and updates it without exiting HQ.
public sealed class HQWallPhotoDisplay : MonoBehaviour
{
    /// <summary>
    /// Save keys for the pinned path of slot 0 and slot 1. Each pin's pose is stored under the same
    /// key plus the suffixes ".X", ".Y", ".Scale", ".Rotation" and ".Polaroid".
    /// </summary>
    public const string LeftKey = "HQ3.WallPhotos.Left", RightKey = "HQ3.WallPhotos.Right";
    /// <summary>
    /// Assigned in Awake and cleared in OnDestroy, but only when it still refers to this instance.
    /// </summary>
    public static HQWallPhotoDisplay Instance { get; private set; }
    /// <summary>
    /// Snapshot of one pin used as the before/after pair for undo and redo. A null or empty path
    /// means the slot was empty, as GetPinnedPhotoPath returns null for an unplaced slot.
    /// </summary>
    public readonly struct PhotoEditState
    {
        public readonly string path;
        public readonly Vector2 position;
        public readonly float scale;
        public readonly bool polaroid;
        public readonly float rotation;

        public PhotoEditState(string path, Vector2 position, float scale, bool polaroid,
            float rotation = 0f)
        {
            this.path = path;
            this.position = position;
            this.scale = scale;
            this.polaroid = polaroid;
            this.rotation = rotation;
        }

        /// <summary>
        /// Compares with tolerances rather than exact floats. Rotation goes through DeltaAngle, so
        /// 359.9995 and 0 differ by .0005 and match. Positions must lie within 0.001 units (squared
        /// distance under 1e-6) and scales within .0001. Path and style must match exactly.
        /// </summary>
        public bool Matches(PhotoEditState other) => path == other.path
            && polaroid == other.polaroid
            && Mathf.Abs(Mathf.DeltaAngle(rotation, other.rotation)) < .001f
            && (position - other.position).sqrMagnitude < .000001f
            && Mathf.Abs(scale - other.scale) < .0001f;
    }
    /// <summary>
    /// Any side other than 0 maps to the right key, including out-of-range values such as -1 or 2.
    /// </summary>
    static string Key(int side) => side == 0 ? LeftKey : RightKey;
    public GameObject hq3;
    public ZoneEditor interior;
    public PolaroidPhotoManager gallery;
    /// <summary>
    /// Indexed by side 0 and 1. The parent transform of frames[side] is the anchor that is moved,
    /// scaled and rotated for the whole pin, and HasSlot needs both arrays to hold a non-null entry
    /// for that side.
    /// </summary>
    public SpriteRenderer[] frames, photographs;
    /// <summary>
    /// Tapes and backings are optional per slot, so every use checks the array length and null
    /// first.
    /// </summary>
    public SpriteRenderer[] tapes;
    public Renderer[] backings;
    public Transform wallMap;
    public Sprite placementOutline;
    /// <summary>
    /// Runtime texture and sprite per slot. Clear destroys them before a slot is reused.
    /// </summary>
    private readonly Texture2D[] textures = new Texture2D[2];
    private readonly Sprite[] sprites = new Sprite[2];
    private readonly TextMeshPro[] captions = new TextMeshPro[2];
    private readonly Coroutine[] tapeRoutines = new Coroutine[2];
    /// <summary>
    /// Rest pose and colour of each tape, captured when a press animation starts and written back
    /// by RestoreTapePose.
    /// </summary>
    private readonly Vector3[] tapePositions = new Vector3[2];
    private readonly Vector3[] tapeScales = new Vector3[2];
    private readonly Quaternion[] tapeRotations = new Quaternion[2];
    private readonly Color[] tapeColors = new Color[2];
    private TextMeshPro previewCaption;
    /// <summary>
    /// Created lazily by BeginWallView and kept for reuse.
    /// </summary>
    private CinemachineCamera wallCamera;
    private RevealCameraBlend wallBlend;
    /// <summary>
    /// Coroutine that waits for the blend back after EndWallView and then disposes wallBlend.
    /// </summary>
    private Coroutine cameraReturn;
    private SpriteRenderer preview;
    private Transform previewPhotoRoot;
    private SpriteRenderer previewPhotograph;
    private SpriteRenderer previewFrame;
    private Texture2D previewTexture;
    private Sprite previewPhotoSprite;
    private Vector3 previewAnchorScale;
    /// <summary>
    /// Committed-pin renderers forced hidden while the ghost preview is visible, plus their earlier
    /// forceRenderingOff values, so RestorePhotoRendering can put each flag back exactly.
    /// </summary>
    private Renderer[] suppressedPhoto;
    private bool[] suppressedRendering;
    /// <summary>
    /// previewPosition is clamped and possibly alignment-snapped. unsnappedPreviewPosition is only
    /// clamped, so MovePreview accumulates deltas from it and repeated nudges never compound a snap
    /// offset.
    /// </summary>
    private Vector2 previewPosition, unsnappedPreviewPosition;
    private MaterialPropertyBlock previewTint;
    /// <summary>
    /// Base anchor scale and rotation, treated as scale 1 and rotation 0. They are captured on the
    /// first CacheAnchorScales call; in Start that comes from RefreshSavedPhotos before any saved
    /// scale or rotation is applied.
    /// </summary>
    private Vector3[] anchorScales;
    private Quaternion[] anchorRotations;
    private Quaternion originalRotation;
    private float previewRotation;
    /// <summary>
    /// Anchor pose of a re-edited pin, saved so EndPlacementPreview can put it back while
    /// restoreEdit is still true.
    /// </summary>
    private Vector3 originalPosition, originalScale;
    /// <summary>
    /// restoreEdit means the live anchor follows an existing-pin preview and must be reverted
    /// unless TryEditPhoto commits. movingHighlight means the preview is being held. placementReady
    /// records an explicit change by the player and drives the green tint.
    /// </summary>
    private bool restoreEdit, movingHighlight, placementReady;
    /// <summary>
    /// The committed photograph recoloured while it is held, with its untouched property block kept
    /// for restoring it on release.
    /// </summary>
    private SpriteRenderer highlightedFrame;
    private MaterialPropertyBlock originalFrameTint;
    private MaterialPropertyBlock movingFrameTint;
    private float previewScale = 1f;
    /// <summary>
    /// -1 while previewing a new photo; 0 or 1 while re-editing that committed slot.
    /// </summary>
    private int editingSlot = -1;
    public Transform PhotoPreviewTransform => IsPreviewActive ? previewPhotoRoot : null;
    /// <summary>
    /// True for an existing-pin preview that has not yet been moved, scaled, rotated or held. In
    /// that state the ghost stays hidden and the committed pin shows instead.
    /// </summary>
    public bool IsBrowsingPhotos =>
        IsPreviewActive && editingSlot >= 0 && !movingHighlight && !placementReady;
    public bool IsMovingHighlighted => movingHighlight;
    public float PreviewScale => previewScale;
    public Vector2 PreviewPosition => previewPosition;
    public bool IsPreviewActive => preview != null && preview.enabled;
    /// <summary>
    /// For a new photo the check uses the slot ResolvePinSlot would pick, and that slot is left out
    /// of the overlap test against other pins.
    /// </summary>
    public bool IsPreviewValid =>
        IsPreviewActive && CanPin && IsPlacementValid(previewPosition, previewScale,
        editingSlot >= 0 ? editingSlot : ResolvePinSlot(previewPosition));
    public bool IsWallViewActive => wallCamera != null && wallCamera.gameObject.activeSelf;
    public bool CanPin
    {
        get
        {
            // Pinning needs save writes allowed, HQ upgrade level at least 2, an active hq3
            // object, an interior with zone bounds and a player.
            if (CardenSave.WritesSuspended || CardenSave.GetInt("Upgrades.HQ.Level", 0) < 2 ||
                hq3 == null || !hq3.activeInHierarchy || interior == null ||
                interior.zoneBounds == null || playerMovement.Instance == null) return false;
            HomeEditorManager editor = HomeEditorManager.Instance;
            // With the editor open on this zone, the player-in-room test is skipped.
            if (editor != null && editor.isEditorOpen && editor.currentZone == interior) return true;
            Bounds room = interior.zoneBounds.bounds;
            Vector3 player = playerMovement.Instance.transform.position;
            // The player must be inside the zone horizontally and between its floor and floor plus
            // maxPlacementHeight. For example, min.y 0 and maxPlacementHeight 3 reject a player at
            // y 3.5.
            return player.x >= room.min.x && player.x <= room.max.x &&
                player.z >= room.min.z && player.z <= room.max.z &&
                player.y >= room.min.y && player.y <= room.min.y + interior.maxPlacementHeight;
        }
    }
    /// <summary>
    /// Only a non-empty path that the gallery both lists and reports as developed counts, so stale
    /// or deleted paths read as empty slots.
    /// </summary>
    private bool IsGalleryPhoto(string path) =>
        gallery != null && !string.IsNullOrEmpty(path) && gallery.savedPhotoPaths.Contains(path) &&
        gallery.IsPhotoDeveloped(path);
    void Awake() => Instance = this;
    /// <summary>
    /// Renderer on the parent of wallMap; null when wallMap or its parent is missing.
    /// </summary>
    public Renderer BackWall =>
        wallMap != null && wallMap.parent != null ?
            wallMap.parent.GetComponent<Renderer>() : null;
    /// <summary>
    /// Usable top of the back wall, .05 below its bounds' top, falling back to wallMap's height
    /// when there is no back wall renderer.
    /// </summary>
    public float PhotoMountTop =>
        BackWall != null ? BackWall.bounds.max.y - .05f : wallMap.position.y;
    public float SideWallMountTop
    {
        get
        {
            if (interior == null || interior.zoneBounds == null ||
                interior.interiorView == null) return PhotoMountTop;
            Bounds room = interior.zoneBounds.bounds;
            // Keeps thin horizontal renderers, between .05 and .6 tall, that span over 80% of the
            // room on both x and z. Their centres must also sit more than .8 above the floor and
            // .8 below PhotoMountTop. For a 10 by 8 room, a slab sized (9, .3, 7) qualifies.
            Renderer[] walls = interior.interiorView.walls.Where(r =>
                r != null && r.bounds.size.y > .05f && r.bounds.size.y < .6f &&
                r.bounds.size.x > room.size.x * .8f &&
                r.bounds.size.z > room.size.z * .8f &&
                r.bounds.center.y > room.min.y + .8f &&
                r.bounds.center.y < PhotoMountTop - .8f).ToArray();
            // Returns .05 under the lowest qualifying slab's bottom, or PhotoMountTop when none
            // qualify.
            return walls.Length == 0 ? PhotoMountTop :
                walls.Min(r => r.bounds.min.y) - .05f;
        }
    }
    public Renderer[] SideWallRenderers(bool left)
    {
        if (BackWall == null || interior == null || interior.interiorView == null ||
            !HasSlot(0)) return Array.Empty<Renderer>();
        // Cross(up, forward) gives the horizontal axis along the wall; for a frame facing +z it is
        // +x.
        Vector3 right =Vector3.Cross(Vector3.up,frames[0].transform.forward).normalized;
        Vector3 normal = left ? -right : right;
        // Absolute components of the normal, so a dot with a bounds size gives that renderer's
        // thickness along the side-wall normal.
        Vector3 across = new(Mathf.Abs(normal.x), 0, Mathf.Abs(normal.z));
        // Keeps renderers taller than .5 and thinner than 1 along the normal, whose centres lie
        // more than 2 units from the back wall's centre toward the requested side. For normal +x,
        // a (0.2, 3, 8) wall centred 5 units right of the back wall passes.
        return interior.interiorView.walls.Where(r =>
            r != null && r.bounds.size.y > .5f &&
            Vector3.Dot(across,r.bounds.size) < 1f &&
            Vector3.Dot(r.bounds.center-BackWall.bounds.center,normal) > 2f)
            .Distinct().ToArray();
    }
    public Renderer[] SideWallFocusSurfaces(bool left)
    {
        Renderer[] targets = SideWallRenderers(left);
        if (targets.Length == 0) return targets;
        Vector3 depthAxis =frames[0].transform.forward;
        Vector3 right =Vector3.Cross(Vector3.up,depthAxis).normalized;
        Vector3 across = new(Mathf.Abs(right.x), 0, Mathf.Abs(right.z));
        Vector3 depth = new(Mathf.Abs(depthAxis.x), 0, Mathf.Abs(depthAxis.z));
        Vector3 room = interior.zoneBounds.bounds.size;
        // Adds renderers taller than 2 that cover over 80% of the room's extent along both
        // horizontal wall axes. Distinct drops any renderer matched by both filters.
        return targets.Concat(interior.interiorView.walls.Where(r =>
                r != null && r.bounds.size.y > 2f &&
                Vector3.Dot(across, r.bounds.size) > Vector3.Dot(across, room) * .8f &&
                Vector3.Dot(depth, r.bounds.size) > Vector3.Dot(depth, room) * .8f))
            .Distinct().ToArray();
    }
    /// Cameras that cannot sit inside a wall position themselves just beyond the
    /// actual lower-side-wall surfaces, looking back at that same surface.
    public bool FrameLowerSideWallCamera(CinemachineCamera camera, bool left)
    {
        Renderer[] surfaces = SideWallRenderers(left);
        if (camera == null || surfaces.Length == 0) return false;
        // Combined bounds of every side-wall surface, seeded from the first so Encapsulate never
        // grows from the origin.
        Bounds b = surfaces[0].bounds;
        foreach (Renderer r in surfaces) b.Encapsulate(r.bounds);

        // Despite its name, this is the along-wall axis; the view direction is it or its negation,
        // so the camera looks along the room toward that side.
        Vector3 forward =Vector3.Cross(Vector3.up,frames[0].transform.forward).normalized;
        Vector3 viewDirection = left ? -forward : forward;
        Vector3 across =Vector3.Cross(Vector3.up,viewDirection);
        // Width of the surfaces measured across the camera's view, from the absolute components of
        // the perpendicular axis.
        float wallWidth = Vector3.Dot(new Vector3(Mathf.Abs(across.x),0,Mathf.Abs(across.z)),b.size);
        float aspect = Camera.main != null ? Camera.main.aspect : 1.7777778f;
        LensSettings lens = LensSettings.Default;
        lens.FieldOfView = 55;
        lens.NearClipPlane = .05f;
        camera.Lens = lens;
        // The horizontal half-width is divided by aspect because FieldOfView is vertical, with a
        // floor of 2.3, then divided by tan(27.5°), about .52. A wallWidth of 8 at 16:9 gives
        // 9*.5/1.778 = 2.53 and a depth near 4.86. A width of 3 hits the floor and gives about
        // 4.42.
        float depth = Mathf.Max(2.3f,
            Mathf.Min(wallWidth + 1, 14) * .5f / Mathf.Max(.5f, aspect)) /
            Mathf.Tan(lens.FieldOfView * .5f * Mathf.Deg2Rad);
        Vector3 point = b.center;
        // Wide curio shelves should not move the camera upward; keep it no higher
        // than 1.8 m above the top of the zone bounds.
        point.y = Mathf.Min(b.center.y - .35f, interior.zoneBounds.bounds.max.y + 1.8f);
        camera.transform.SetPositionAndRotation(
            point - viewDirection * depth,
            Quaternion.LookRotation(viewDirection, Vector3.up));
        // Marking the previous state invalid makes Cinemachine cut to the new pose instead of
        // damping from the old one.
        camera.PreviousStateIsValid = false;
        return true;
    }
    /// Faces both pin slots from across the room. The moving preview photo shares
    /// the tight photo-slot bounds, which otherwise put this camera inside the wall.
    public bool FrameWallEditorCamera(CinemachineCamera camera)
    {
        if (camera == null || !HasSlot(0) || !HasSlot(1)) return false;
        LensSettings lens = LensSettings.Default;
        lens.FieldOfView = 55;
        lens.NearClipPlane = .05f;
        camera.Lens = lens;
        // These frame bounds serve only as the focus when wallMap is missing.
        var bounds = frames[0].bounds;
        bounds.Encapsulate(frames[1].bounds);
        float aspect = Camera.main != null ? Camera.main.aspect : 1.7777778f;
        // Same fit as BeginWallView: placement width plus 2.8, halved, divided by aspect, plus .7,
        // with a floor of 3.2. With no map the default ±8 bounds give 18.8*.5/1.778 + .7 ≈ 5.99
        // and a depth near 11.5.
        float depth = Mathf.Max(3.2f,
            (PlacementBounds.width + 2.8f) * .5f / Mathf.Max(.5f, aspect) + .7f) /
            Mathf.Tan(lens.FieldOfView * .5f * Mathf.Deg2Rad);
        Vector3 forward = frames[0].transform.forward;
        Vector3 focus = wallMap != null ? wallMap.position : bounds.center;
        camera.transform.SetPositionAndRotation(
            focus - forward * depth, Quaternion.LookRotation(forward, Vector3.up));
        camera.PreviousStateIsValid = false;
        return true;
    }
    /// Shows the gallery as a HQ photo wall. Placement remains in the app even while
    /// this camera is active, so players can still move, save, delete, or style a pin.
    public bool BeginWallView()
    {
        if (!CanPin || !HasSlot(0) || !HasSlot(1)) return false;
        // A pending return coroutine is stopped so it cannot dispose the blend of this new wall
        // view.
        if (cameraReturn != null) { StopCoroutine(cameraReturn); cameraReturn = null; }
        if (wallCamera == null)
        {
            GameObject g = new("HQ Photo Wall Camera");
            // Created inactive so it cannot take over the view before it is positioned. The move
            // keeps it in this component's scene rather than whichever scene is active.
            g.SetActive(false);
            SceneManager.MoveGameObjectToScene(g, gameObject.scene);
            wallCamera = g.AddComponent<CinemachineCamera>();
            wallCamera.Priority = 100;
            LensSettings lens = LensSettings.Default;
            lens.FieldOfView = 55;
            lens.NearClipPlane = 0.05f;
            wallCamera.Lens = lens;
        }
        Bounds bounds = frames[0].bounds;
        bounds.Encapsulate(frames[1].bounds);
        float aspect = Camera.main != null ? Camera.main.aspect : 1.7777778f;
        float width = PlacementBounds.width + 2.8f;
        // Uses the same framing as FrameWallEditorCamera, so the wall view and the editor camera
        // frame the wall identically.
        float depth = Mathf.Max(3.2f, width * .5f / Mathf.Max(.5f, aspect) + .7f) /
            Mathf.Tan(wallCamera.Lens.FieldOfView * .5f * Mathf.Deg2Rad);
        Vector3 forward = frames[0].transform.forward;
        Vector3 focus = wallMap != null ? wallMap.position : bounds.center;
        wallCamera.transform.SetPositionAndRotation(
            focus - forward * depth,
            Quaternion.LookRotation(forward, Vector3.up));
        wallCamera.PreviousStateIsValid = false;
        if (wallBlend == null)
            wallBlend = new RevealCameraBlend(wallCamera, .65f, .65f);
        // Activation comes last, after the pose is set and the cut flagged.
        wallCamera.gameObject.SetActive(true);
        return true;
    }
    private void OnDisable()
    {
        // Stopping each tape routine also restores its rest pose, so disabling mid-press leaves no
        // squashed tape.
        for (int i = 0; i < 2; i++) StopTapeAnimation(i);
        EndPlacementPreview();
        if (cameraReturn != null) { StopCoroutine(cameraReturn); cameraReturn = null; }
        // On disable the camera is switched off at once, without waiting for a blend back.
        if (wallCamera != null) wallCamera.gameObject.SetActive(false);
        wallBlend?.Dispose();
        wallBlend = null;
    }
    public void EndWallView()
    {
        // Any preview is closed even when the wall view is not active.
        EndPlacementPreview();
        if (!IsWallViewActive) return;
        wallCamera.gameObject.SetActive(false);
        // The blend is disposed only after RevealCameraBlend.Wait finishes for this camera.
        cameraReturn = StartCoroutine(ReturnCamera());
    }
    private IEnumerator ReturnCamera()
    {
        yield return RevealCameraBlend.Wait(wallCamera);
        wallBlend?.Dispose();
        wallBlend = null;
        cameraReturn = null;
    }

    void Start()
    {
        // Night lighting goes on every non-null frame, photograph, tape and backing before the
        // saved pins are shown.
        HQ3WindowInteraction.Install(hq3);
        foreach (SpriteRenderer f in frames ?? Array.Empty<SpriteRenderer>())
            if (f != null)
                HQArtworkNightLighting.Install(f.gameObject);
        foreach (SpriteRenderer p in photographs ?? Array.Empty<SpriteRenderer>())
            if (p != null)
                HQArtworkNightLighting.Install(p.gameObject);
        foreach (SpriteRenderer t in tapes ?? Array.Empty<SpriteRenderer>())
            if (t != null)
                HQArtworkNightLighting.Install(t.gameObject);
        foreach (Renderer r in backings ?? Array.Empty<Renderer>())
            if (r != null)
                HQArtworkNightLighting.Install(r.gameObject);
        // Subscribed here and removed in OnDestroy, so deleting a gallery photo clears any pin
        // that shows it.
        if (gallery != null) gallery.PhotoDeleted += RemovePhoto;
        RefreshSavedPhotos();
    }
    public bool TryUnpinPhoto(int side)
    {
        // Refused while any preview is open, since the preview may be driving this slot's anchor.
        if (!CanPin || IsPreviewActive || !IsPhotoPlaced(side)) return false;
        // Captured before ClearPin so the history entry holds the pinned state. The after state
        // reads the cleared keys: null path, default X, scale 1, no Polaroid, rotation 0.
        PhotoEditState before = GetPhotoEditState(side);
        ClearPin(side);
        RecordPhotoEdit(side, before);
        return true;
    }
    private void ClearPin(int side)
    {
        // The path and every pose suffix are deleted, so a later pin in this slot starts from
        // defaults.
        CardenSave.DeleteKey(Key(side));
        foreach (string s in new[] { ".X", ".Y", ".Scale", ".Rotation", ".Polaroid" })
            CardenSave.DeleteKey(Key(side) + s);
        Clear(side);
        CardenSave.RequestCheckpoint();
    }
    public bool TryPinPhoto(int side, string path)
    {
        if (side < 0 || side > 1 || !CanPin || !IsGalleryPhoto(path) || !HasSlot(side))
            return false;
        // Pins at the anchor's current spot at scale 1, still subject to the usual placement
        // checks.
        return CommitPhoto(side, path,
            ToWallPoint(frames[side].transform.parent.position));
    }
    /// Photo-picking mode uses the live cursor to place an exact gallery print.
    public bool TryPinPhotoAt(string path, Vector2 position)
        => TryPinPhotoAtScale(path, position, 1f);

    public bool TryPinPhotoAtScale(string path, Vector2 position, float scale)
    {
        if (!CanPin || !IsGalleryPhoto(path)) return false;
        // The slot comes from the point; when both slots are filled, the nearer pin is replaced.
        return CommitPhoto(ResolvePinSlot(position), path, position, scale);
    }

    private bool CommitPhoto(int side, string path, Vector2 position, float scale = 1)
    {
        // Validation happens before the texture loads, so a rejected spot creates no texture.
        if (!HasSlot(side) || !IsPlacementValid(position, scale, side))
            return false;
        Texture2D texture = PolaroidPhotoManager.LoadPhotoTexture(path);
        if (texture == null) return false;
        // The anchor moves before Show, and Show's Clear destroys any previous texture in this
        // slot. Saved Polaroid and rotation values for the slot are left as they are.
        frames[side].transform.parent.position = FromWallPoint(position);
        ApplyScale(side, scale);
        Show(side, texture, path);
        AnimateTape(side);
        CardenSave.SetString(Key(side), path);
        SavePose(side, position, scale);
        // Pinning a print completes the camera -> gallery -> HQ display loop.
        DemoSystemTrials.Record("display");
        return true;
    }

    private void SavePose(int side, Vector2 position, float scale)
    {
        // Writes the position and scale, then asks for a checkpoint once.
        CardenSave.SetFloat(Key(side) + ".X", position.x);
        CardenSave.SetFloat(Key(side) + ".Y", position.y);
        CardenSave.SetFloat(Key(side) + ".Scale", scale);
        CardenSave.RequestCheckpoint();
    }

    /// <summary>
    /// A saved key whose photo is no longer a developed gallery photo counts as not placed.
    /// </summary>
    public bool IsPhotoPlaced(int side) => side >= 0 && side < 2 && HasSlot(side) &&
        IsGalleryPhoto(CardenSave.GetString(Key(side), ""));
    public string GetPinnedPhotoPath(int side) =>
        IsPhotoPlaced(side) ? CardenSave.GetString(Key(side)) : null;
    public float GetPhotoScale(int side)
    {
        float value = CardenSave.GetFloat(Key(side) + ".Scale", 1);
        // Defaults to 1. Non-finite values fall back to 1, and the rest are clamped to the same
        // .55–1.6 range placement accepts, so a saved 2 reads as 1.6.
        return float.IsNaN(value) || float.IsInfinity(value) ? 1 :
            Mathf.Clamp(value, .55f, 1.6f);
    }
    public bool IsPolaroid(int side) => side >= 0 && side < 2 &&
        CardenSave.GetInt(Key(side) + ".Polaroid", 0) == 1;
    public float GetPhotoRotation(int side)
    {
        float value = CardenSave.GetFloat(Key(side) + ".Rotation", 0);
        // Wrapped into 0–360, so -90 reads as 270 and 450 as 90; non-finite values read as 0.
        return float.IsFinite(value) ? Mathf.Repeat(value, 360) : 0;
    }
    public PhotoEditState GetPhotoEditState(int side) => new(
        GetPinnedPhotoPath(side),
        new Vector2(CardenSave.GetFloat(Key(side) + ".X", side == 0 ? -5 : 5),
            CardenSave.GetFloat(Key(side) + ".Y")),
        GetPhotoScale(side), IsPolaroid(side), GetPhotoRotation(side));

    /// Applies one pin state only when its live state is the checkpoint before a move,
    /// giving exact HQ layout undo/redo.

    public bool TryApplyPhotoHistory(
        int side, PhotoEditState expected, PhotoEditState target)
    {
        // Refused during a preview because the live anchor may not reflect the saved state then.
        if (!CanPin || IsPreviewActive || !HasSlot(side)) return false;
        bool hadPath = !string.IsNullOrEmpty(expected.path), wantsPath = !string.IsNullOrEmpty(target.path);
        // An entry that expected a pin needs a live pin matching it within Matches tolerances. An
        // entry that expected an empty slot needs the raw saved key to be empty too. Otherwise the
        // entry is out of date and nothing changes.
        if (hadPath
                ? (!IsPhotoPlaced(side) || !GetPhotoEditState(side).Matches(expected))
                : !string.IsNullOrEmpty(CardenSave.GetString(Key(side), ""))) return false;
        // An empty target clears the slot, but only when the entry started from a pin; empty to
        // empty is refused.
        if (!wantsPath) { if (!hadPath) return false; ClearPin(side); return true; }
        //Clearing is normally position and slot independent, but an edit to a pin must
        //still name its original path (also prevents stale photos reappearing on redo).
        if (!IsGalleryPhoto(target.path) || (hadPath && target.path != expected.path)) return false;
        // A texture is loaded only when restoring a pin into an empty slot; restyling an existing
        // pin keeps its sprite.
        Texture2D texture = hadPath ? null :
            PolaroidPhotoManager.LoadPhotoTexture(target.path);
        if (!hadPath && texture == null) return false;
        // Rotation is applied before validation because PhotoVerticalExtent measures the live
        // rotated renderers. It is reverted if the target does not fit.
        float previousRotation = GetPhotoRotation(side);
        ApplyRotation(side, target.rotation);
        if (!IsPlacementValid(target.position, target.scale, side, target.polaroid))
        {
            ApplyRotation(side, previousRotation);
            // The freshly loaded texture is destroyed on failure, since no slot took ownership of
            // it.
            if (texture != null) UnityEngine.Object.Destroy(texture);
            return false;
        }
        frames[side].transform.parent.position = FromWallPoint(target.position);
        ApplyScale(side, target.scale);
        // The style is saved before Show or ApplyPhotoStyle runs, because both read IsPolaroid
        // from the save.
        CardenSave.SetString(Key(side), target.path);
        CardenSave.SetInt(Key(side) + ".Polaroid", target.polaroid ? 1 : 0);
        CardenSave.SetFloat(Key(side) + ".Rotation", target.rotation);
        if (texture != null) Show(side, texture, target.path);
        else ApplyPhotoStyle(side);
        // SavePose also requests the checkpoint for the path, style and rotation written above.
        SavePose(side, target.position, target.scale);
        return true;
    }

    private void RecordPhotoEdit(int side, PhotoEditState before)
    {
        HomeEditorManager editor = HomeEditorManager.Instance;
        // The after state is read back from the save, so it carries the clamped and stored values.
        if (editor != null) editor.RecordPhotoEdit(this, side, before, GetPhotoEditState(side));
    }

    /// Clicking the same pin toggles between its two authentic HQ display styles.
    /// Polaroids' borders are wider, so clamp style changes to the same legal slot.
    public bool TogglePhotoStyle(int side)
    {
        if (!CanPin || !IsPhotoPlaced(side)) return false;
        PhotoEditState before = GetPhotoEditState(side);
        bool polaroid = !before.polaroid;
        // Bounds for the opposite style can be tighter, since frame and tape reach further than a
        // borderless print. The current position is clamped into them instead of refusing
        // outright.
        Rect styleBounds = BoundsForScale(before.scale, side, polaroid);
        Vector2 clamped = new(
            Mathf.Clamp(before.position.x, styleBounds.xMin, styleBounds.xMax),
            Mathf.Clamp(before.position.y, styleBounds.yMin, styleBounds.yMax));
        if (!IsPlacementValid(clamped, before.scale, side, polaroid)) return false;
        CardenSave.SetInt(Key(side) + ".Polaroid", polaroid ? 1 : 0);
        // The pose is rewritten only when clamping actually moved the pin by more than .001.
        if ((clamped - before.position).sqrMagnitude > .000001f)
            SavePose(side, clamped, before.scale);
        // While this slot is being re-edited and not yet committed, the clamped spot becomes the
        // restore target. Re-running SetPreviewPosition keeps the live anchor on the preview.
        if (editingSlot == side && restoreEdit)
        {
            originalPosition = FromWallPoint(clamped);
            SetPreviewPosition(previewPosition);
        }
        else frames[side].transform.parent.position = FromWallPoint(clamped);
        ApplyPhotoStyle(side);
        // Keeps the ghost's style in step with the committed pin being edited.
        if (editingSlot == side) ApplyPreviewStyle();
        CardenSave.RequestCheckpoint();
        RecordPhotoEdit(side, before);
        return true;
    }

    private void ApplyPhotoStyle(int side)
    {
        // Polaroid shows frame, backing and tape; borderless hides them all. The caption shows
        // only on a Polaroid with non-blank text.
        bool paper = IsPolaroid(side);
        FitPhotoBehindBorder(photographs[side], frames[side], paper);
        frames[side].enabled = paper;
        if (backings != null && backings.Length > side && backings[side] != null)
            backings[side].enabled = paper;
        if (tapes != null && tapes.Length > side && tapes[side] != null)
            tapes[side].enabled = paper;
        if (captions[side] != null)
            captions[side].enabled = paper && !string.IsNullOrWhiteSpace(captions[side].text);
    }

    private void ApplyPreviewStyle()
    {
        // A new-photo preview (editingSlot -1) always renders borderless.
        bool paper = editingSlot >= 0 && IsPolaroid(editingSlot);
        FitPhotoBehindBorder(previewPhotograph, previewFrame, paper);
        if (previewFrame != null) previewFrame.enabled = paper;
        if (previewCaption != null)
            previewCaption.enabled = paper && !string.IsNullOrWhiteSpace(previewCaption.text);
    }

    /// Scaling is about the shared clip anchor. A borderless print is the
    /// full ticket image and simply scales with the pin.
    private static void FitPhotoBehindBorder(
        SpriteRenderer photo, SpriteRenderer frame, bool paper)
    {
        if (photo == null || frame == null || photo.sprite == null) return;
        const float fullWideInsert = 2.22f;
        // The photo is 2.22 units wide when borderless and 6% wider, 2.3532, under a Polaroid
        // border. Scale is that width over the sprite's width; at 100 pixels per unit a 1000-pixel
        // crop is 10 wide, so its scale is .222 when borderless.
        float insert = fullWideInsert * (paper ? 1.06f : 1);
        photo.transform.localScale =
            Vector3.one * (insert / photo.sprite.bounds.size.x);
        var position = photo.transform.localPosition;
        // Only a Polaroid's authored hidden margin should be behind the paper.
        position.z = frame.transform.localPosition.z + (paper ? .0005f : -.006f);
        photo.transform.localPosition = position;
        photo.sortingLayerID = frame.sortingLayerID;
        // Under paper the photo sorts one below the frame; borderless it shares the frame's order.
        photo.sortingOrder = frame.sortingOrder - (paper ? 1 : 0);
    }
    private void ApplyScale(int side, float scale)
    {
        CacheAnchorScales();
        // frames[side] are frame scaffolding that always follow the anchor.
        // Scaling both hierarchies from their original anchor scale keeps both edges fixed
        // down the wall, so the photo can shrink instead of hanging beneath the map.
        frames[side].transform.parent.localScale = anchorScales[side] * scale;
    }

    private void CacheAnchorScales()
    {
        // Filled once and indexed on both slots, so both frames must exist when this first runs.
        if (anchorScales == null) anchorScales = new[]
            { frames[0].transform.parent.localScale, frames[1].transform.parent.localScale };
        if (anchorRotations == null) anchorRotations = new[]
            { frames[0].transform.parent.localRotation, frames[1].transform.parent.localRotation };
    }

    /// Applied to both the committed photo and its move/scale preview.
    private void ApplyRotation(int side, float angle)
    {
        CacheAnchorScales();
        // Keep the shared wall and fixed-height anchor owned by the game; only
        // the photo rotates around its own Z axis.
        frames[side].transform.parent.localRotation =
            anchorRotations[side] * Quaternion.Euler(0, 0, angle);
    }

    /// The browsing controls intentionally do not reveal the placement outline; rotating
    /// immediately previews the photo, and the next legal move reveals its footprint.
    public bool RotatePreview(float degrees)
    {
        // Non-finite and near-zero turns are rejected without changing anything.
        if (!IsPreviewActive || editingSlot < 0 || !float.IsFinite(degrees) ||
            Mathf.Approximately(degrees, 0)) return false;

        // Only the preview angle changes here. The committed anchor rotates live, but the angle is
        // saved only by TryEditPhoto; otherwise EndPlacementPreview puts originalRotation back.
        previewRotation = HQWallFurnitureFacing.NextUprightTurn(previewRotation, degrees);
        ApplyRotation(editingSlot, previewRotation);
        // During pin styling, SetPreviewPosition intentionally updates the committed
        // photograph itself and leaves this browse root untouched; keep both in sync.
        if (previewPhotoRoot != null)
            previewPhotoRoot.localRotation = frames[editingSlot].transform.parent.localRotation;
        // A rotation counts as an explicit change, which also ends the browsing state.
        placementReady = true;
        // Re-clamps, because rotating changes the vertical extents BoundsForScale uses.
        return SetPreviewPosition(previewPosition);
    }

    private float PhotoTopExtent(int side, float scale, bool paper) =>
        PhotoVerticalExtent(side, scale, paper, true);

    private float PhotoVerticalExtent(int side, float scale, bool paper, bool upper)
    {
        // Without a slot, the extent is estimated as 1.4 times the scale.
        if (!HasSlot(side)) return 1.4f * scale;
        CacheAnchorScales();
        Transform t = frames[side].transform.parent;
        // Ratio of the requested anchor scale to the current one, converting a measured world
        // extent to the requested scale. Base y .5 with current y .6 (scale 1.2) and requested
        // scale 1 gives .833, so a measured 1.2 becomes 1.0.
        float local = Mathf.Abs(anchorScales[side].y * scale / t.localScale.y);
        // Guards a zero or broken current scale, which would make the ratio infinite.
        if (!float.IsFinite(local) || local <= 0) return 1.4f * scale;
        float furthest;
        if (paper)
        {
            // On paper the furthest edge is the frame's, pushed out by the tape if the tape
            // reaches further.
            furthest = upper ? frames[side].bounds.max.y : frames[side].bounds.min.y;
            if (tapes != null && tapes.Length > side && tapes[side] != null)
                furthest = upper ? Mathf.Max(furthest, tapes[side].bounds.max.y)
                    : Mathf.Min(furthest, tapes[side].bounds.min.y);
        }
        else if (photographs[side].sprite != null) furthest =
            photographs[side].bounds.center.y +
            (upper ? 1 : -1) * photographs[side].bounds.extents.y *
            (IsPolaroid(side) ? .94339623f : 1);
        else furthest = photographs[side].transform.position.y +
            (upper ? 1 : -1) * .88f * t.TransformVector(Vector3.up).magnitude;
        // Distance from the anchor pivot to that edge, at least .01.
        return Mathf.Max(.01f, (upper ? furthest - t.position.y : t.position.y - furthest) * local);
    }

    /// Reopens a committed print under a still-visible pin; confirming replaces it.
    public bool BeginExistingPhotoPreview(int side)
    {
        if (!CanPin || !IsPhotoPlaced(side)) return false;
        string path = GetPinnedPhotoPath(side);
        // BeginPlacementPreview ends any earlier preview, which resets editingSlot, so the slot is
        // assigned after it.
        if (!BeginPlacementPreview(path)) return false;
        editingSlot = side;
        originalPosition = frames[side].transform.parent.position;
        originalScale = frames[side].transform.parent.localScale;
        originalRotation = frames[side].transform.parent.localRotation;
        previewRotation = GetPhotoRotation(side);
        if (previewPhotoRoot != null) previewPhotoRoot.localRotation = originalRotation;
        // From here on SetPreviewPosition drives this slot's live anchor as well as the ghost.
        restoreEdit = true;
        previewScale = GetPhotoScale(side);
        // Places the preview on the pin itself; with restoreEdit set, the anchor is rewritten to
        // the same spot.
        SetPreviewPosition(ToWallPoint(originalPosition));
        // Cleared after positioning because BeginPlacementPreview set it, so editing opens in the
        // browsing state.
        placementReady = false;
        ApplyPreviewStyle();
        UpdatePreviewTint();
        return true;
    }

    /// Applies a saved display transform. Moving the photo affirms a newly selected pin
    /// until an existing wall pin is actually moved or resized.
    public bool TryEditPhoto(int side, Vector2 position, float scale)
    {
        // The target is validated with this slot excluded from the twin-overlap test.
        if (!CanPin || !IsPhotoPlaced(side) || !IsPlacementValid(position, scale, side)) return false;
        // Read from the save, so it still holds the pre-edit rotation even though the anchor
        // already shows the new one.
        PhotoEditState before = GetPhotoEditState(side);
        frames[side].transform.parent.position = FromWallPoint(position);
        ApplyScale(side, scale);
        // The rotation is stored only when this slot is the one being previewed, since
        // previewRotation belongs to that preview.
        if (editingSlot == side) CardenSave.SetFloat(Key(side) + ".Rotation", previewRotation);
        SavePose(side, position, scale);
        // Clearing restoreEdit keeps EndPlacementPreview from reverting the committed pose.
        if (editingSlot == side) restoreEdit = false;
        AnimateTape(side);
        RecordPhotoEdit(side, before);
        return true;
    }

    private int ResolvePinSlot(Vector2 point)
    {
        // Left of the wall origin prefers slot 0 and right prefers slot 1.
        int preferred = point.x < 0 ? 0 : 1;
        //Do not replace the free slot merely because a new placement overlaps a
        //nearby existing photo; only pick an existing slot when both are filled.
        if (!IsPhotoPlaced(preferred)) return preferred;
        if (!IsPhotoPlaced(1 - preferred)) return 1 - preferred;
        // With both filled, the nearer anchor wins and ties go to 0. At (-1, 0), with slots at
        // (-5, 0) and (5, 0), distances squared are 16 and 36, so slot 0 is chosen.
        return Vector2.SqrMagnitude(
            ToWallPoint(frames[0].transform.parent.position) - point) <= Vector2.SqrMagnitude(
            ToWallPoint(frames[1].transform.parent.position) - point) ? 0 : 1;
    }
    private Vector3 WallRight =>Vector3.Cross(Vector3.up,frames[0].transform.forward).normalized;
    /// <summary>
    /// The origin sits .015 against the frame's forward from wallMap; without wallMap it is the
    /// midpoint between the two anchors.
    /// </summary>
    private Vector3 WallOrigin => wallMap != null ?
        wallMap.position - frames[0].transform.forward * .015f :
        (frames[0].transform.parent.position + frames[1].transform.parent.position) * .5f;
    private Vector2 ToWallPoint(Vector3 world)
    {
        Vector3 d = world - WallOrigin;
        // x is the distance along WallRight and y the plain vertical offset; depth from the wall
        // is discarded.
        return new Vector2(Vector3.Dot(d, WallRight), d.y);
    }
    /// <summary>
    /// Always lands on the origin plane: origin (0, 2, 0), right (1, 0, 0) and point (3, -.5) give
    /// (3, 1.5, 0).
    /// </summary>
    public Vector3 FromWallPoint(Vector2 point) => WallOrigin + WallRight * point.x + Vector3.up * point.y;
    private Rect PlacementBounds => BoundsForScale();

    private Rect BoundsForScale(
        float scale = 1, int side = -1, bool? paper = null)
    {
        Renderer map = wallMap != null && wallMap.parent != null ?wallMap.parent.GetComponent<Renderer>() : null;
        // Without a back wall renderer, placement falls back to a fixed rect from -8 to 8 across
        // and ±.6 high.
        if (map == null) return Rect.MinMaxRect(-8, -.6f, 8, .6f);
        Vector3 e = map.bounds.extents;
        // Half the map's extent along the wall; the second value is its centre offset along the
        // wall from WallOrigin.
        float halfW =Vector3.Dot(new Vector3(Mathf.Abs(WallRight.x), 0, Mathf.Abs(WallRight.z)), e);
        float center =Vector3.Dot(map.bounds.center - WallOrigin, WallRight);
        float bottom = wallMap.position.y - 2.2f;
        // The horizontal margin grows with scale: 1.65 at scale 1. A half-width of 6 centred at 0
        // then allows x from -4.35 to 4.35.
        float m = 1.4f * scale + .25f;
        // With no slot and no style given, Polaroid extents are assumed.
        bool paperStyle = paper ?? (side < 0 || IsPolaroid(side));
        // Vertical range runs from 2.2 below wallMap, plus the photo's lower extent and .05, up to
        // PhotoMountTop minus its upper extent. Both ends are shifted by WallOrigin.y into wall
        // space.
        return Rect.MinMaxRect(center - halfW + m,
            bottom + PhotoVerticalExtent(side, scale, paperStyle, false) + .05f - WallOrigin.y,
            center + halfW - m,
           PhotoMountTop - PhotoTopExtent(side, scale, paper ?? (side < 0 || IsPolaroid(side))) - WallOrigin.y);
    }
    public bool IsPositionValid(Vector2 point) =>
        IsPositionValidAtScale(point, 1);

    private bool IsPositionValidAtScale(
        Vector2 point, float scale, int side = -1, bool? paper = null)
    {
        // Non-finite points and scales outside .55–1.6 are rejected before any bounds work.
        if (float.IsNaN(point.x) || float.IsNaN(point.y) || float.IsInfinity(point.x) ||
            float.IsInfinity(point.y) || float.IsNaN(scale) || float.IsInfinity(scale) ||
            scale < .55f || scale > 1.6f) return false;
        Rect b = BoundsForScale(scale, side, paper);
        if (point.x < b.xMin || point.x > b.xMax || point.y < b.yMin || point.y > b.yMax) return false;
        if (interior == null) return true;
        // Any active placed object whose map overlaps the photo blocks the spot.
        foreach (GameObject obj in interior.placedObjects)
        {
            if (obj == null || !obj.activeInHierarchy) continue;
            if (MapOverlapsPhoto(obj, point, scale)) return false;
        }
        return true;
    }
    private bool MapOverlapsPhoto(GameObject obj, Vector2 point, float scale)
    {
        PlacedObject card = obj != null ? obj.GetComponent<PlacedObject>() : null;
        // Only wall-hangable cards that are not desk-mounted count, and wall-mounted ones only on
        // the back wall.
        if (card == null || card.deskMounted ||
            !HomeEditorManager.IsWallHangableCard(card.cardID) ||
            (card.wallMounted && card.wallView != HomeEditorManager.WallView.Back)) return false;
        // Renderers under a PlacementProximity or named with "Outline" are left out of the card's
        // footprint.
        Renderer[] rs = obj.GetComponentsInChildren<Renderer>(true).Where(
            r => r.GetComponentInParent<PlacementProximity>() == null &&
            !r.name.Contains("Outline")).ToArray();
        if (rs.Length == 0) return false;
        Bounds mapBounds = rs[0].bounds;
        foreach (Renderer r in rs) mapBounds.Encapsulate(r.bounds);
        Vector2 c = ToWallPoint(mapBounds.center);
        float halfX =
            Vector3.Dot(mapBounds.extents, new Vector3(Mathf.Abs(WallRight.x), 0, Mathf.Abs(WallRight.z)));
        // Boxes are compared in wall space with a .3 + 1.4*scale margin. A card at x 0 with
        // half-width 1 and a scale-1 photo blocks photo x below 2.7, so 2.6 is blocked and 2.8
        // allowed.
        float m = .3f + 1.4f * scale;
        return Mathf.Abs(point.x - c.x) < halfX + m &&
            Mathf.Abs(point.y - c.y) < mapBounds.extents.y + m;
    }
    /// Used only when the player is moving another map onto an existing pin.
    public bool BlocksMapPlacement(GameObject obj)
    {
        // Each placed pin is tested at its anchor position and saved scale.
        for (int side = 0; side < 2; side++)
            if (IsPhotoPlaced(side) &&
                MapOverlapsPhoto(
                    obj, ToWallPoint(frames[side].transform.parent.position),
                    GetPhotoScale(side)))
                return true;
        return false;
    }
    private bool IsPlacementValid(
        Vector2 point, float scale, int ignoreSlot, bool? paper = null)
    {
        // The excluded slot also selects which slot's extents define the bounds.
        if (!IsPositionValidAtScale(point, scale, ignoreSlot, paper)) return false;
        for (int i = 0; i < 2; i++) if (i != ignoreSlot && IsPhotoPlaced(i))
        {
            Vector2 other = ToWallPoint(frames[i].transform.parent.position);
            // Clearance is 1.4 times the summed scales plus .2, applied on both axes. Two scale-1
            // pins need 3.0, so 2.9 apart on x at the same height is refused.
            float clearance = 1.4f * (scale + GetPhotoScale(i)) + .2f;
            if (Mathf.Abs(other.x - point.x) < clearance && Mathf.Abs(other.y - point.y) < clearance) return false;
        }
        return true;
    }

    /// The actual PNG/JPG overlay, loaded through the same path as Developing Room art.
    public bool BeginPlacementPreview(string path)
    {
        // Needs the outline sprite and both slots, since the ghost copies slot 0's layout.
        if (!CanPin || placementOutline == null || !HasSlot(0) || !HasSlot(1)) return false;
        // Any earlier preview is ended first, which also restores an uncommitted pin.
        EndPlacementPreview();
        if (!CreatePhotoPreview(path)) return false;
        previewScale = 1;
        placementReady = true;
        // The outline is created once, then reused and only re-enabled.
        if (preview == null)
        {
            GameObject g = new("HQ Photo Placement Outline", typeof(SpriteRenderer));
            SceneManager.MoveGameObjectToScene(g, gameObject.scene);
            preview = g.GetComponent<SpriteRenderer>();
            preview.sprite = placementOutline;
            preview.sharedMaterial = frames[0].sharedMaterial;
            g.transform.rotation = frames[0].transform.rotation;
            // Sized so the outline spans 3.05 units at scale 1.
            g.transform.localScale = new Vector3(3.05f / placementOutline.bounds.size.x,
                3.05f / placementOutline.bounds.size.y, 1);
        }
        // A first wall-view placement may not have a saved path yet; fall back to the full slot set.
        int side = CardenSave.GetString(RightKey, "") == path ? 1 :
            (CardenSave.HasKey(LeftKey) && !CardenSave.HasKey(RightKey) &&
             CardenSave.GetString(LeftKey, "") != path) ? 1 : 0;
        preview.enabled = true;
        // SetPreviewPosition clamps this start point into legal bounds.
        SetPreviewPosition(ToWallPoint(frames[side].transform.parent.position));
        return true;
    }

    /// Returns false when the slot is full or the frame would overlap its twin.
    public bool SetPreviewPosition(Vector2 point)
    {
        // Rejected when no preview is open or the point is not finite.
        if (!IsPreviewActive || float.IsNaN(point.x) || float.IsNaN(point.y) ||
            float.IsInfinity(point.x) || float.IsInfinity(point.y)) return false;
        // Bounds follow the preview scale and the edited slot, or new-photo bounds when
        // editingSlot is -1.
        Rect b = BoundsForScale(previewScale, editingSlot);
        // Only a real move of an existing pin marks the placement as deliberate.
        if (editingSlot >= 0 && (point - previewPosition).sqrMagnitude > .000001f)
            placementReady = true;
        previewPosition = new Vector2(Mathf.Clamp(point.x, b.xMin, b.xMax), Mathf.Clamp(point.y, b.yMin, b.yMax));
        unsnappedPreviewPosition = previewPosition;
        // Snapping happens only while an existing pin is held at a precision multiplier of 1 or
        // more. A missing HomeEditorManager makes the comparison false.
        if (restoreEdit && editingSlot >= 0 && movingHighlight &&
            HomeEditorManager.Instance?.PrecisionMultiplier >= 1)
        {
            Transform root = frames[editingSlot].transform.parent;
            // The anchor is placed and scaled first because AlignmentOffset measures its
            // GameObject.
            root.position = FromWallPoint(previewPosition); ApplyScale(editingSlot, previewScale);
            Vector3 snap = HQWallFurnitureFacing.AlignmentOffset(root.gameObject, interior,
                HomeEditorManager.WallView.Back);
            // The world offset is projected onto wall axes, and the snapped spot is kept only if
            // legal; otherwise the anchor goes back to the clamped spot.
            Vector2 adjusted = previewPosition + new Vector2(Vector3.Dot(snap, WallRight), snap.y);
            root.position = FromWallPoint(adjusted);
            if (IsPlacementValid(adjusted, previewScale, editingSlot)) previewPosition = adjusted;
            else root.position = FromWallPoint(previewPosition);
        }
        // The outline sits .035 against the frame's forward from the wall plane.
        preview.transform.position = FromWallPoint(previewPosition) -
            frames[0].transform.forward * .035f;
        preview.transform.localScale = new Vector3(
            3.05f * previewScale / placementOutline.bounds.size.x,
            3.05f * previewScale / placementOutline.bounds.size.y, 1);
        if (previewPhotoRoot != null)
        {
            previewPhotoRoot.position = FromWallPoint(previewPosition);
            previewPhotoRoot.localScale = previewAnchorScale * previewScale;
        }
        // While re-editing, the committed pin itself follows the preview.
        if (restoreEdit && editingSlot >= 0)
        {
            frames[editingSlot].transform.parent.position = FromWallPoint(previewPosition);
            ApplyScale(editingSlot, previewScale);
        }
        UpdatePreviewTint();
        // Returns legality, not whether the point moved; an illegal point is still shown, tinted
        // red.
        return IsPreviewValid;
    }
    public void SetMovingHighlight(bool moving)
    {
        // Releasing a hold is an explicit placement choice. Once the resulting
        // position is legal, it is green; invalid positions remain red.
        if (movingHighlight && !moving) placementReady = true;
        movingHighlight = moving && IsPreviewActive;
        // The outline is hidden while held with the editor open; the held photograph carries the
        // tint instead.
        if (preview != null) preview.forceRenderingOff =
            movingHighlight && HomeEditorManager.Instance?.isEditorOpen == true;
        // The committed Polaroid remains on its pin while its placement is
        // previewed. Highlight it on both surfaces while held; green/red
        // remains the validity cue.
        if (movingHighlight && highlightedFrame == null && editingSlot >= 0 &&
            HasSlot(editingSlot))
        {
            highlightedFrame = photographs[editingSlot];
            originalFrameTint = new MaterialPropertyBlock();
            highlightedFrame.GetPropertyBlock(originalFrameTint);
            movingFrameTint = new MaterialPropertyBlock();
            highlightedFrame.GetPropertyBlock(movingFrameTint);
        }
        // Releasing restores the photograph's earlier property block.
        if (!movingHighlight && highlightedFrame != null)
        {
            highlightedFrame.SetPropertyBlock(originalFrameTint);
            highlightedFrame = null;
            originalFrameTint = movingFrameTint = null;
        }
        UpdatePreviewTint();
    }
    private void UpdatePreviewTint()
    {
        if (!IsPreviewActive) return;
        // Precedence is red for illegal, then yellow while held, green once the choice is
        // deliberate, and white while browsing.
        preview.color = !IsPreviewValid ? new Color(1, .3f, .25f) :
            movingHighlight ? new Color(1, .82f, .18f) :
            placementReady ? new Color(.35f, 1, .48f) : Color.white;
        // Tinting through a property block avoids changing the shared material.
        if (previewTint == null) previewTint = new MaterialPropertyBlock();
        preview.GetPropertyBlock(previewTint);
        previewTint.SetColor("_BaseColor", preview.color);
        preview.SetPropertyBlock(previewTint);
        // The held photograph takes the same colour as the outline.
        if (highlightedFrame != null && movingFrameTint != null)
        {
            movingFrameTint.SetColor("_BaseColor", preview.color);
            highlightedFrame.SetPropertyBlock(movingFrameTint);
        }
        // The ghost stays hidden while browsing, so the committed pin is what the player sees.
        bool photoVisible = !IsBrowsingPhotos;
        if (previewPhotoRoot != null) previewPhotoRoot.gameObject.SetActive(photoVisible);
        // Once the ghost appears over an existing pin, that pin's renderers are hidden a single
        // time, and each earlier flag is stored by the tuple swap.
        if (photoVisible && editingSlot >= 0 && suppressedPhoto == null)
        {
            suppressedPhoto = backings != null && backings.Length > editingSlot &&
                backings[editingSlot] != null ?
                new Renderer[] { frames[editingSlot], photographs[editingSlot], backings[editingSlot] } :
                new Renderer[] { frames[editingSlot], photographs[editingSlot] };
            if (tapes != null && tapes.Length > editingSlot && tapes[editingSlot] != null)
            {
                System.Array.Resize(ref suppressedPhoto, suppressedPhoto.Length + 1);
                suppressedPhoto[^1] = tapes[editingSlot];
            }
            if (captions[editingSlot] != null)
            {
                System.Array.Resize(ref suppressedPhoto, suppressedPhoto.Length + 1);
                suppressedPhoto[^1] = captions[editingSlot].GetComponent<Renderer>();
            }
            suppressedRendering = new bool[suppressedPhoto.Length];
            for (int i = 0; i < suppressedPhoto.Length; i++)
                (suppressedRendering[i], suppressedPhoto[i].forceRenderingOff) =
                    (suppressedPhoto[i].forceRenderingOff, true);
        }
        // Back in browsing, the committed renderers get their earlier flags back.
        if (!photoVisible) RestorePhotoRendering();
    }
    /// Rebuilds the selected picture as its two real display pieces (without frame
    /// furniture), so Polaroid and borderless are genuine outcomes, not overlays.
    private bool CreatePhotoPreview(string path)
    {
        previewTexture = PolaroidPhotoManager.LoadPhotoTexture(path);
        if (previewTexture == null) return false;
        // Centred crop to a 2.22:1.76 aspect. A 1920x1080 image gives w = min(1920, 1362.3) =
        // 1362.3 and h = 1080, offset about 279 pixels from each side.
        float w = Mathf.Min(previewTexture.width, previewTexture.height * 2.22f / 1.76f);
        float h = w * 1.76f / 2.22f;
        previewPhotoSprite = Sprite.Create(previewTexture,
            new Rect((previewTexture.width - w) * .5f, (previewTexture.height - h) * .5f,
                w, h), Vector2.one * .5f, 100, 0, SpriteMeshType.FullRect);
        // The ghost root is created once under slot 0's anchor parent, and its two renderers copy
        // slot 0's local layout.
        if (previewPhotoRoot == null)
        {
            previewPhotoRoot = new GameObject("HQ Photo Placement Image").transform;
            previewPhotoRoot.SetParent(frames[0].transform.parent.parent, false);
            // Match the committed pair: Polaroid frame above, paper photograph inside it.
            previewPhotograph = CreatePreviewRenderer("Photograph", photographs[0]);
            previewFrame = CreatePreviewRenderer("Polaroid Frame", frames[0]);
        }
        Transform anchor = frames[0].transform.parent;
        // Uses the cached base scale, or the current slot 0 scale divided by its saved scale when
        // nothing is cached yet.
        previewAnchorScale = anchorScales != null ?
            anchorScales[0] : anchor.localScale / GetPhotoScale(0);
        CacheAnchorScales();
        previewPhotoRoot.localRotation = anchorRotations[0];
        previewPhotograph.sprite = previewPhotoSprite;
        previewPhotograph.transform.localScale =
            Vector3.one * (2.22f / previewPhotoSprite.bounds.size.x);
        previewFrame.sprite = frames[0].sprite;
        // The frame stays off until ApplyPreviewStyle decides the style.
        previewFrame.enabled = false;
        UpdateCaption(ref previewCaption, previewPhotoRoot, path, .75f);
        ApplyPreviewStyle();
        // Starts hidden; UpdatePreviewTint decides when the ghost shows.
        previewPhotoRoot.gameObject.SetActive(false);
        return true;
    }

    private SpriteRenderer CreatePreviewRenderer(string name, SpriteRenderer source)
    {
        SpriteRenderer renderer =
            new GameObject(name, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
        renderer.transform.SetParent(previewPhotoRoot, false);
        renderer.transform.localPosition = source.transform.localPosition;
        renderer.transform.localRotation = source.transform.localRotation;
        renderer.transform.localScale = source.transform.localScale;
        renderer.sharedMaterial = source.sharedMaterial;
        renderer.sortingLayerID = source.sortingLayerID;
        renderer.sortingOrder = source.sortingOrder;
        renderer.color = Color.white;
        // Each ghost renderer is tinted to 75% alpha through its own property block.
        MaterialPropertyBlock tint = new();
        tint.SetColor("_BaseColor", new Color(1, 1, 1, .75f));
        renderer.SetPropertyBlock(tint);
        HQArtworkNightLighting.Install(renderer.gameObject);
        return renderer;
    }

    private void RestorePhotoRendering()
    {
        // Nothing happens unless UpdatePreviewTint hid a committed pin.
        if (suppressedPhoto == null) return;
        for (int i = 0; i < suppressedPhoto.Length; i++)
        {
            if (suppressedPhoto[i] != null)
                suppressedPhoto[i].forceRenderingOff = suppressedRendering[i];
        }
        suppressedPhoto = null; suppressedRendering = null;
    }
    /// <summary>
    /// Adds to the unsnapped point so a snap offset is not carried into the next move.
    /// </summary>
    public bool MovePreview(Vector2 delta) => SetPreviewPosition(unsnappedPreviewPosition + delta);
    public bool SetPreviewScale(float scale)
    {
        if (!IsPreviewActive || float.IsNaN(scale) || float.IsInfinity(scale)) return false;
        // Out-of-range scales are clamped to .55–1.6 and count as a change only when the clamped
        // value differs; a request of 2.0 while at 1.6 leaves placementReady alone.
        if (!Mathf.Approximately(
                previewScale, Mathf.Clamp(scale, .55f, 1.6f))) placementReady = true;
        previewScale = Mathf.Clamp(scale, .55f, 1.6f);
        // Re-clamps the position because the bounds shrink as scale grows.
        return SetPreviewPosition(previewPosition);
    }
    public bool MovePreviewFromPointer(Vector2 screen)
    {
        return IsPreviewActive && PointerToWall(screen, out Vector2 point) && SetPreviewPosition(point);
    }
    public bool TryGetWallPoint(Vector2 screen, out Vector2 point)
        => PointerToWall(screen, out point);
    private bool PointerToWall(Vector2 screen, out Vector2 point)
    {
        point = default;
        if (Camera.main == null) return false;
        // The plane passes through WallOrigin with the frame's forward as its normal. Raycast
        // fails when the ray is parallel or the wall lies behind the camera.
        Plane wall = new(frames[0].transform.forward, WallOrigin);
        Ray ray = Camera.main.ScreenPointToRay(screen);
        if (!wall.Raycast(ray, out float distance)) return false;
        point = ToWallPoint(ray.GetPoint(distance));
        return true;
    }
    /// Gallery-selection mode clicks a photo itself to choose it, so it cannot move
    /// an existing pin/preview. Return the legal 0/1 slot under the clicked point.
    public int PhotoAtPointer(Vector2 screen)
    {
        if (!PointerToWall(screen, out Vector2 point)) return -1;
        for (int i = 0; i < 2; i++) if (IsPhotoPlaced(i))
        {
            Vector2 delta = point - ToWallPoint(frames[i].transform.parent.position);
            // Hit areas are squares ±1.4 times the scale; the slot being live-edited uses the
            // preview scale. Slot 0 is tested first when both match.
            float r = 1.4f * (editingSlot == i && restoreEdit ? previewScale : GetPhotoScale(i));
            if (Mathf.Abs(delta.x) <= r && Mathf.Abs(delta.y) <= r) return i;
        }
        return -1;
    }
    public void EndPlacementPreview()
    {
        // Releases any hold and unhides committed renderers before the ghost is torn down.
        SetMovingHighlight(false); RestorePhotoRendering();
        if (previewPhotoRoot != null) previewPhotoRoot.gameObject.SetActive(false);
        // The preview sprite and texture are owned here and destroyed on every close.
        if (previewPhotoSprite != null) Destroy(previewPhotoSprite);
        if (previewTexture != null) Destroy(previewTexture);
        previewPhotoSprite = null; previewTexture = null;
        if (previewPhotograph != null)
            previewPhotograph.sprite = null;
        // Reverts the anchor pose unless TryEditPhoto cleared restoreEdit by committing.
        if (restoreEdit && editingSlot >= 0 && HasSlot(editingSlot))
        {
            frames[editingSlot].transform.parent.position = originalPosition;
            frames[editingSlot].transform.parent.localScale = originalScale;
            frames[editingSlot].transform.parent.localRotation = originalRotation;
        }
        restoreEdit = false;
        editingSlot = -1;
        // Disabling the outline is what makes IsPreviewActive false.
        if (preview != null) preview.enabled = false;
    }

    private bool HasSlot(int side) => side >= 0 && frames != null && photographs != null && frames.Length > side && photographs.Length > side &&
        frames[side] != null && photographs[side] != null;
    public void RefreshSavedPhotos()
    {
        for (int i = 0; i < 2; i++) if (HasSlot(i))
        {
            // Each slot applies rotation first, because the validity test measures rotated
            // extents.
            string path = CardenSave.GetString(Key(i), "");
            Texture2D texture = IsGalleryPhoto(path) ? PolaroidPhotoManager.LoadPhotoTexture(path) : null;
            Vector2 point = new(CardenSave.GetFloat(Key(i) + ".X", i == 0 ? -5 : 5),
                CardenSave.GetFloat(Key(i) + ".Y"));
            float scale = GetPhotoScale(i);
            ApplyRotation(i, GetPhotoRotation(i));
            // An illegal saved position leaves the anchor where it is, while scale is still
            // applied.
            if (IsPositionValidAtScale(point, scale, i))
                frames[i].transform.parent.position = FromWallPoint(point);
            ApplyScale(i, scale);
            // Slots whose path is not a developed gallery photo are cleared, which also destroys
            // old textures.
            if (texture != null) Show(i, texture, path);
            else Clear(i);
        }
    }
    private void Show(int side, Texture2D texture, string path)
    {
        // Clear stops the tape and destroys the slot's previous sprite and texture before this
        // texture is stored.
        Clear(side); textures[side] = texture;
        // 2.22/1.76, the same crop aspect as the preview.
        const float aspect = 1.26136363f;
        float w = Mathf.Min(texture.width, texture.height * aspect);
        float h = w / aspect;
        var rect = new Rect((texture.width - w) * .5f, (texture.height - h) * .5f, w, h);
        sprites[side] = Sprite.Create(texture, rect, Vector2.one * .5f, 100, 0, SpriteMeshType.FullRect);
        photographs[side].sprite = sprites[side]; photographs[side].transform.localScale =
            Vector3.one * (2.22f / sprites[side].bounds.size.x);
        photographs[side].enabled = true;
        // Sets a starting state that ApplyPhotoStyle then overrides from the saved style.
        frames[side].enabled = false;
        UpdateCaption(ref captions[side], frames[side].transform.parent, path, 1);
        if (tapes != null && tapes.Length > side && tapes[side] != null)
            tapes[side].enabled = true;
        if (backings != null && backings.Length > side && backings[side] != null)
            backings[side].enabled = false;
        ApplyPhotoStyle(side);
    }
    private void Clear(int side)
    {
        StopTapeAnimation(side);
        if (captions[side] != null) captions[side].enabled = false;
        // Sprites are detached from renderers before being destroyed below.
        if (HasSlot(side)) { photographs[side].sprite = null; photographs[side].enabled = false;
            frames[side].enabled = false; }
        if (tapes != null && tapes.Length > side && tapes[side] != null)
            tapes[side].enabled = false;
        if (backings != null && backings.Length > side && backings[side] != null)
            backings[side].enabled = false;
        if (sprites[side] != null) Destroy(sprites[side]);
        if (textures[side] != null) Destroy(textures[side]);
        sprites[side] = null; textures[side] = null;
    }
    /// Animates the tape pressing the photo down, then restores its authored
    /// local pose and colour.
    private void AnimateTape(int side)
    {
        // Coroutines need an active component, so an inactive one skips the animation.
        if (!isActiveAndEnabled || tapes == null || tapes.Length <= side ||
            tapes[side] == null) return;
        // Stopping first restores the rest pose, so the capture below never records a mid-press
        // pose.
        StopTapeAnimation(side);
        SpriteRenderer tape = tapes[side];
        tapePositions[side] = tape.transform.localPosition;
        tapeScales[side] = tape.transform.localScale;
        tapeRotations[side] = tape.transform.localRotation;
        tapeColors[side] = tape.color;
        tapeRoutines[side] = StartCoroutine(PressTape(side));
    }
    private IEnumerator PressTape(int side)
    {
        SpriteRenderer tape = tapes[side];
        float start = Time.unscaledTime;
        while (tape != null && Time.unscaledTime - start < .30f)
        {
            float linear = Mathf.Clamp01((Time.unscaledTime - start) / .30f);
            // Cubic ease-out over .3 unscaled seconds. At .15s, linear .5 gives eased .875: offset
            // (0, .015, -.015), turn -1°, x scale about 1.015, y .9625 and alpha times .875.
            float eased = 1 - Mathf.Pow(1 - linear, 3);
            // A quick downward press: taller, offset along the backing and alpha-filled.
            tape.transform.localPosition = tapePositions[side] + new Vector3(0, .12f, -.12f) * (1 - eased);
            tape.transform.localRotation = tapeRotations[side] * Quaternion.Euler(0, 0, -8 * (1 - eased));
            tape.transform.localScale = Vector3.Scale(tapeScales[side],
                new Vector3(Mathf.Lerp(1.12f, 1, eased), Mathf.Lerp(.7f, 1, eased), 1));
            Color c = tapeColors[side];
            c.a *= eased;
            tape.color = c;
            yield return null;
        }
        // Ends on the exact captured pose, free of easing rounding.
        RestoreTapePose(side);
        tapeRoutines[side] = null;
    }
    private void StopTapeAnimation(int side)
    {
        if (tapeRoutines[side] == null) return;
        // A stopped press snaps back to the captured pose.
        StopCoroutine(tapeRoutines[side]); RestoreTapePose(side); tapeRoutines[side] = null;
    }
    private void RestoreTapePose(int side)
    {
        if (tapes == null || tapes.Length <= side || tapes[side] == null) return;
        SpriteRenderer tape = tapes[side];
        tape.transform.localPosition = tapePositions[side];
        tape.transform.localScale = tapeScales[side];
        tape.transform.localRotation = tapeRotations[side];
        tape.color = tapeColors[side];
    }
    private void UpdateCaption(ref TextMeshPro caption, Transform parent, string path, float alpha)
    {
        // Created once per owner; later calls only refresh text, colour and visibility.
        if (caption == null)
        {
            caption = new GameObject("Photo title", typeof(RectTransform), typeof(TextMeshPro)).GetComponent<TextMeshPro>();
            caption.transform.SetParent(parent, false);
            // Sits 1.02 below the anchor centre, .045 off the surface.
            caption.transform.localPosition = new Vector3(0f, -1.02f, -.045f);
            caption.rectTransform.sizeDelta = new Vector2(2.22f, .52f); // straight Polaroid slot
            // Borrow the field guide's font when it is available.
            FieldGuideNav book = UnityEngine.Object.FindFirstObjectByType<FieldGuideNav>
                (FindObjectsInactive.Include);
            TMP_Text templateText = book != null
                ? book.spreadBook?.Find(GuidebookSection.Language)?.root
                    .GetComponentInChildren<TMP_Text>(true)
                : null;
            if (templateText != null) caption.font = templateText.font;
            caption.fontSize = 3f;
            caption.enableAutoSizing = true;
            caption.fontSizeMin = .8f;
            caption.fontSizeMax = 3f;
            caption.alignment = TextAlignmentOptions.CenterGeoAligned;
            caption.textWrappingMode = TextWrappingModes.NoWrap;
            caption.overflowMode = TextOverflowModes.Ellipsis;
            caption.richText = false;
        }
        // Empty without a gallery, which keeps the caption hidden.
        caption.text = gallery != null ? gallery.GetPhotoTitle(path) : "";
        caption.color = new Color(.4392157f, .30588236f, .2f, alpha);
        caption.enabled = !string.IsNullOrWhiteSpace(caption.text);
        if (caption.enabled) caption.ForceMeshUpdate(true);
    }
    private void RemovePhoto(string path)
    {
        // Every slot whose raw saved path equals the deleted path loses its keys and visuals.
        for (int i = 0; i < 2; i++) if (CardenSave.GetString(Key(i), "") == path)
        {
            CardenSave.DeleteKey(Key(i)); CardenSave.DeleteKey(Key(i)+".X"); CardenSave.DeleteKey(Key(i)+".Y");
            CardenSave.DeleteKey(Key(i)+".Scale"); CardenSave.DeleteKey(Key(i)+".Rotation");
            CardenSave.DeleteKey(Key(i)+".Polaroid");
            Clear(i); CardenSave.RequestCheckpoint();
        }
    }
    void OnDestroy()
    {
        // Runs the disable teardown, then destroys the objects this component created.
        OnDisable();
        if (preview != null) Destroy(preview.gameObject);
        if (previewPhotoRoot != null) Destroy(previewPhotoRoot.gameObject);
        if (wallCamera != null) Destroy(wallCamera.gameObject);
        if (gallery != null) gallery.PhotoDeleted -= RemovePhoto;
        // Clearing both slots destroys their runtime sprites and textures.
        for (int i = 0; i < 2; i++) Clear(i);
        if (Instance == this) Instance = null;
    }
}
