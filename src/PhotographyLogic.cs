/*
 * Runs a polaroid camera and its photo gallery. While a camera session is active, throttled
 * raycasts from the screen centre tint a highlight when a tagged bug is in view. Taking a photo
 * reserves one shot from the roll, and also one film card unless the camera uses demo film. It
 * then hides every enabled canvas, reads the screen back, encodes it to PNG on a worker task and
 * passes the bytes to the photo manager, refunding the reservation if saving fails. A session
 * counter lets waiting coroutines notice that CancelCameraSession ran. Reloading holds the camera
 * rig at the centre of the lens and refills the roll. Gallery methods page saved photo paths into
 * image slots and cache one cropped sprite per slot.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.InputSystem;
using System.IO;
using System;
using System.Threading.Tasks;

public class PhotographyLogic : MonoBehaviour
{
    [SerializeField] private UnityEngine.UI.Image highlightImage;
    /// <summary>
    /// Both hex strings are parsed in Start, falling back to white and yellow if parsing fails;
    /// their alpha is then overwritten to 0.4 and 0.6.
    /// </summary>
    [SerializeField] private string defaultColorHex = "#FFFFFF";
    [SerializeField] private string highlightColorHex = "#f9a11b";

    enum CameraState { Idle, Focusing, TakingPhoto } 
    
    private Color defaultColor, highlightColor;
    private bool lastHighlightState;
    /// <summary>
    /// Update raycasts at most once per 0.05 s, about twenty times a second, and refreshes the shot
    /// count at the same rate.
    /// </summary>
    private float raycastCooldown = 0.05f;
    /// <summary>
    /// One value sets three timings: the focus-in tween, the wait before the shutter flash, and the
    /// focus-out tween.
    /// </summary>
    [SerializeField] private float duration = 0.25f;
    private float nextRaycastTime;
    /// <summary>
    /// Only colliders with one of these tags light the highlight; RecordPhotoSubject checks the
    /// same tag literal separately.
    /// </summary>
    private readonly HashSet<string> detectableTags = new() {"QuickGroundBug"};

    [Header("Scripts")]
    public systemManager systemManagerScript;
    public FieldGuideNav FieldGuideNavScript;
    [SerializeField] private PolaroidPhotoManager PolaroidPhotoManager;
    public CardID photoCardID;
    public int MasterGalleryIndex;
    /// <summary>
    /// TryTakePhoto refuses while this is false. It is cleared on enable, at session start and on
    /// cancel, and set again only after two frames have passed.
    /// </summary>
    private bool photoInputReady;

    public GameObject emptyPhotoAlert;
    public TextMeshProUGUI emptyPhotoAlertLabel;
    public TextMeshProUGUI photoHUDCount;

    [SerializeField] public GameObject photoHUDFrame, photoHUDCorners;
    [SerializeField] private GameObject photoCenterPoint;
    [SerializeField] private HUDLogic HUDLogicScript;

    [SerializeField] private Camera playerCamera;
    [SerializeField] private float maxDistance = 100f;

    public GameObject PhotoFrameShutter, PhotoHighlightMarker;

    /// <summary>
    /// Valid range is 0 to maxPhotosPerRoll. Start replaces this default with the saved value, and
    /// every write path clamps it to that range.
    /// </summary>
    private int shotsRemainingInRoll = maxPhotosPerRoll;
    private const int maxPhotosPerRoll = 5;

    [Tooltip("Demo cameras can reload five shots indefinitely without spending film cards.")]
    public bool unlimitedDemoFilm = true;
    private bool reservedFilmCharged; // a demo roll never spends; a purchased roll spends once per shot, refunded if the shot fails

    /// <summary>
    /// Within this class it is set true only by BeginCameraSession and false by
    /// CancelCameraSession; input handlers and coroutine resume points check it.
    /// </summary>
    public bool IsCameraActive { get; internal set; }

    // Five shots are standard without spending a card; owned film shoots until the roll reaches
    // its card count. Few cards request a shorter reload instead of being padded to five shots.
    public static int ReloadShotCount(bool unlimited, int availableFilm)
    {
        // Examples: demo film gives 5; 3 cards give 3; 8 cards give 5; a negative quantity gives
        // 0.
        return unlimited ? maxPhotosPerRoll : Mathf.Clamp(availableFilm, 0, maxPhotosPerRoll);
    }

    /// <summary>
    /// Captured once in Start; ResetFocus snaps back to these scales and CameraFocusOutEffect
    /// tweens back to them.
    /// </summary>
    private Vector3 originalScaleFrame, originalScaleCorners, originalScaleCenter;
    public Slider photoCountSlider;
    public bool isReplacingFilm;
    public GameObject cameraPart2;
    /// <summary>
    /// Mirrors the film card quantity, floored at zero, and is refreshed by each UpdatePhotoCount
    /// call.
    /// </summary>
    public int photoCount { get; private set; }

    public GameObject galleryPhotoHUD;
    public Image EnlargedPhoto;
    [SerializeField] public List<UnityEngine.UI.Image> galleryDisplayPoints = new();
    [SerializeField] private Sprite defaultPhotoSprite;

    /// <summary>
    /// Keyed by frame transform, this stores each frame's pose when first seen, so repeated layouts
    /// offset from that pose instead of piling up offsets.
    /// </summary>
    private readonly Dictionary<Transform, (Vector3 position, Quaternion rotation, Vector3 scale)> galleryPlacementOrigins = new();
    /// <summary>
    /// Only slots whose image sits under a parent holding "Polaroid Caption Paper", inside a frame
    /// that has a "Tape" child, are posed. Each frame returns to its recorded pose, grows by 1.12
    /// in x and y, and is then shifted and tilted by slot index to look hand-pinned.
    /// </summary>
    public void LayoutGalleryPhotos()
    {
        GalleryPhotoPresentation presentation = GetComponent<GalleryPhotoPresentation>();
        if (presentation != null) presentation.RestoreSelection();
        for (int index = 0; index < galleryDisplayPoints.Count; index++)
        {
            Image photo = galleryDisplayPoints[index];
            if (photo == null) continue;
            RectTransform caption = photo.transform.parent.Find("Polaroid Caption Paper") as RectTransform;
            Transform frame = photo.transform.parent.parent;
            if (caption == null || frame == null || frame.parent == null || frame.Find("Tape") == null) continue;

            // The first call records the untouched pose; later calls reuse it.
            if (!galleryPlacementOrigins.TryGetValue(frame, out var origin))
            {
                origin = (frame.localPosition, frame.localRotation, frame.localScale);
                galleryPlacementOrigins.Add(frame, origin);
            }
            frame.localPosition = origin.position;
            frame.localRotation = origin.rotation;
            // Scale is rebuilt from the stored origin, so calling this again does not compound the
            // 1.12 factor.
            frame.localScale = new Vector3(origin.scale.x * 1.12f, origin.scale.y * 1.12f, origin.scale.z);
            Vector3 horizontalAxis = PhotoTitleEditor.RelativeAxis(caption, Vector3.right, frame.parent);
            // Caption width is expressed in the units of the frame's parent, so the offsets scale
            // with the page rather than with the caption's own rect.
            float captionWidth = horizontalAxis.magnitude * caption.rect.width;
            bool evenSlot = index % 2 == 0;
            // For a caption width of 100: slot 0 moves by (-3.5, +8) and tilts -1°. Slot 1 moves
            // by (+3.5, -8) and tilts -2°. Slot 2 repeats slot 0's shift with +1.5°, slot 3
            // repeats slot 1's shift with -2°, and slot 4 restarts the pattern.
            float xOffset = captionWidth * (evenSlot ? -0.035f : 0.035f), zAngle = (index % 4) switch
            {
                0 => -1f,
                1 => -2f,
                2 => 1.5f,
                _ => -2f,
            };
            frame.localPosition = origin.position
                + (Vector3.right * xOffset)
                + (Vector3.up * (captionWidth * (evenSlot ? 0.08f : -0.08f)));
            frame.localRotation = origin.rotation * Quaternion.Euler(0f, 0f, zAngle);
            PhotoTitleEditor.LayoutSquareGalleryPhoto(photo);
        }
        // The presentation is asked to restore its selection before posing and is then
        // reconfigured afterwards. It is added to this object on the first layout if it is
        // missing.
        GalleryPhotoPresentation.FitPageArtwork(this);
        if (presentation == null) presentation = gameObject.AddComponent<GalleryPhotoPresentation>();
        presentation.Configure(this);
    }

    // Reloading is a visible, centered camera motion: the opened back moves through the
    // lens while old film is ejected and replacement film is loaded.
    private Coroutine captureRoutine, reloadRoutine;
    /// <summary>
    /// The parent of the polaroid animator is the object moved during reload; its local pose is
    /// saved at the start of a reload and written back at the end.
    /// </summary>
    private Transform reloadRig;
    private Vector3 reloadOriginalPosition;
    private Quaternion reloadOriginalRotation, reloadViewRotation;
    private float reloadViewDepth;
    private Renderer[] reloadRenderers;
    /// <summary>
    /// Non-null from TryTakePhoto until a saved capture clears it or RefundReservedFilm returns it.
    /// </summary>
    private CardID reservedFilm;
    private bool captureSaved;
    /// <summary>
    /// Incremented by each cancel. Coroutines copy it at their start and stop if it has changed, so
    /// a finished wait from an old session cannot touch a new one.
    /// </summary>
    private int cameraSession;
    /// <summary>
    /// Recorded once in Start; cancel and the end of a reload put cameraPart2 back to this state.
    /// </summary>
    private bool cameraPartWasActive;
    /// <summary>
    /// Stops OnDisable and OnDestroy from running session teardown on an object whose Start never
    /// ran.
    /// </summary>
    private bool initialized;

    /// <summary>
    /// Stores the rig's rotation relative to the camera and its depth along the camera's forward
    /// axis. The depth is kept at least 1 unit past the near plane: with near 0.3 and the rig at z
    /// 0.8, it becomes 1.3.
    /// </summary>
    private void BeginCenteredReload()
    {
        if (playerCamera == null) return;
        reloadRig = systemManagerScript.polaroidAnimator.transform.parent;
        if (reloadRig == null) return;
        reloadOriginalPosition = reloadRig.localPosition;
        reloadOriginalRotation = reloadRig.localRotation;
        reloadViewRotation = Quaternion.Inverse(playerCamera.transform.rotation) * reloadRig.rotation;
        reloadRenderers = reloadRig.GetComponentsInChildren<Renderer>(true);
        reloadViewDepth = Mathf.Max(playerCamera.nearClipPlane + 1f, playerCamera.transform.InverseTransformPoint(reloadRig.position).z);
    }
    /// <summary>
    /// Runs after animation each frame. During a reload it places the rig on the lens axis at the
    /// stored depth and relative rotation. It then moves the rig within the camera plane until the
    /// combined bounds of its visible renderers are centred, so animated parts stay in frame as
    /// they move.
    /// </summary>
    private void LateUpdate()
    {
        if (IsCameraActive) UpdatePhotoCount();
        if (!isReplacingFilm || reloadRig == null || playerCamera == null) return;
        // Reapplying every frame keeps the motion stable if the idle or close-up view moves.
        Transform lens = playerCamera.transform;
        reloadRig.SetPositionAndRotation(lens.TransformPoint(new Vector3(0f, 0f, reloadViewDepth)), lens.rotation * reloadViewRotation);
        // Keep the whole assembly in the center of the lens. Particles and inactive renderers are ignored.
        Bounds bounds = default;
        bool hasBounds = false;
        foreach (Renderer renderer in reloadRenderers)
        {
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy || renderer is ParticleSystemRenderer) continue;
            // The first counted renderer seeds the bounds, because a default Bounds would wrongly
            // include the world origin.
            if (!hasBounds) { bounds = renderer.bounds; hasBounds = true; }
            else bounds.Encapsulate(renderer.bounds);
        }
        // If no renderer is visible there is nothing to centre, so the axis placement alone is
        // kept.
        if (!hasBounds) return;
        Vector3 offset = lens.InverseTransformPoint(bounds.center);
        // Only the x and y offsets are removed, so depth does not change. A centre 0.2 right and
        // 0.1 up of the axis moves the rig 0.2 left and 0.1 down.
        reloadRig.position -= lens.right * offset.x + lens.up * offset.y;
    }
    /// <summary>
    /// With no reload in progress, this only clears the fields.
    /// </summary>
    private void EndCenteredReload()
    {
        if (reloadRig != null)
        {
            reloadRig.localPosition = reloadOriginalPosition;
            reloadRig.localRotation = reloadOriginalRotation;
        }
        reloadRig = null;
        reloadRenderers  = null;
    }

    private CameraState currentState = CameraState.Idle;
    /// <summary>
    /// True during a capture or a reload. It blocks Update raycasts, TryTakePhoto and ReplaceFilm.
    /// </summary>
    public bool IsBusy => currentState != CameraState.Idle || isReplacingFilm;
    /// <summary>
    /// Never below 1, so the paging divisions cannot divide by zero when no slots are assigned.
    /// </summary>
    private int GalleryPageSize => Mathf.Max(1, galleryDisplayPoints.Count);

    private void Start()
    {
        initialized = true;
        originalScaleFrame  = photoHUDFrame != null ? photoHUDFrame.transform.localScale : Vector3.one;
        originalScaleCorners= photoHUDCorners!= null ? photoHUDCorners.transform.localScale: Vector3.one;
        originalScaleCenter = photoCenterPoint!= null ? photoCenterPoint.transform.localScale: Vector3.one;
        cameraPartWasActive = cameraPart2 != null && cameraPart2.activeSelf;
        if (!ColorUtility.TryParseHtmlString(defaultColorHex, out defaultColor)) defaultColor = Color.white;
        if (!ColorUtility.TryParseHtmlString(highlightColorHex, out highlightColor)) highlightColor = Color.yellow;

        defaultColor.a = 0.4f; highlightColor.a = 0.6f;
        if (highlightImage != null) highlightImage.color = defaultColor;
        
        // The saved roll is clamped to 0..5; checkPhotoStorage can then lower it further to what
        // the film supports.
        shotsRemainingInRoll = Mathf.Clamp(CardenSave.GetInt(RollSaveKey, maxPhotosPerRoll), 0, maxPhotosPerRoll);

        checkPhotoStorage();
        LoadSavedPhotoPathsFromJson();

    }

    // Protected pickup input can remain pressed while the HUD opens; it cannot fire the shutter.
    private void OnEnable()
    {
        if (Application.isPlaying) StartCoroutine(EnablePhotoInputNextFrame());
    }

    /// <summary>
    /// Waiting two frames lets a press that began before enabling finish its started phase before
    /// the shutter accepts input.
    /// </summary>
    private IEnumerator EnablePhotoInputNextFrame()
    {
        photoInputReady = false;
        yield return null;
        yield return null;
        photoInputReady = true;
    }

    /// <summary>
    /// Aiming feedback pauses whenever the HUD frame is hidden, which happens during captures and
    /// reloads.
    /// </summary>
    private void Update()
    {
        if (!IsCameraActive || IsBusy || systemManagerScript == null || systemManagerScript.cameraHUDFrame == null || !systemManagerScript.cameraHUDFrame.activeInHierarchy) return;

        if (Time.time < nextRaycastTime) return;
        nextRaycastTime = Time.time + raycastCooldown;
        CheckRaycast();
        UpdatePhotoCount();
    }

    private void CheckRaycast()
    {
        if (playerCamera == null) return;

        // The ray starts at viewport (0.5, 0.5), the exact screen centre. Only the nearest
        // collider within maxDistance counts, so a nearer untagged object blocks a bug behind it.
        bool isHitting = Physics.Raycast(playerCamera.ViewportPointToRay(new Vector3(0.5f, 0.5f)), out RaycastHit hit, maxDistance)
            && detectableTags.Contains(hit.collider.tag);

        UpdateHighlightColor(isHitting);
    }

    /// <summary>
    /// Tweens start only when the hit state changes. Existing colour and scale tweens are killed
    /// first so a quick toggle does not leave two tweens fighting.
    /// </summary>
    private void UpdateHighlightColor(bool value)
    {
        if (highlightImage == null || lastHighlightState == value) return;

        lastHighlightState = value;
        highlightImage.DOKill(); highlightImage.transform.DOKill();
        highlightImage.DOColor(value ? highlightColor : defaultColor, 0.15f);
        highlightImage.transform.DOScale(value ? 1.1f : 1f, 0.15f);
    }
    
    private void SetState(CameraState state)
    {
        currentState = state;

    }

    /// <summary>
    /// Cancelling first clears any earlier session's coroutines, reserved film and hidden canvases
    /// before the camera is marked active.
    /// </summary>
    public void BeginCameraSession()
    {
        CancelCameraSession();
        IsCameraActive = true;
        PrepareCameraHUD();
        checkPhotoStorage();
        StartCoroutine(EnablePhotoInputNextFrame());
        BridgeSurveyQuest.TryStart(true);
    }

    // Camera-only UI is prepared here, after cutscenes/notifications have settled.
    public void PrepareCameraHUD()
    {
        if (photoHUDFrame != null) photoHUDFrame.SetActive(true);
        if (photoHUDCorners != null) photoHUDCorners.SetActive(true);
        if (photoCenterPoint != null) photoCenterPoint.SetActive(true);
        if (photoHUDCount != null) photoHUDCount.gameObject.SetActive(true);
        UpdatePhotoCount();
        ResetFocus();
    }

    // Closing ownership is unconditional: never leaves input trapped or native shutter on.
    public void CancelCameraSession()
    {
        EndCenteredReload();
        cameraSession++;
        IsCameraActive = false;
        StopAllCoroutines();
        alertRoutine = null; captureRoutine = reloadRoutine = null;
        RestoreCaptureUI();
        RefundReservedFilm();
        photoInputReady = isReplacingFilm = false;
        SetState(CameraState.Idle);
        if (PhotoFrameShutter != null) PhotoFrameShutter.SetActive(false);
        if (PhotoHighlightMarker != null) PhotoHighlightMarker.SetActive(false);
        if (emptyPhotoAlert != null) emptyPhotoAlert.SetActive(false);
        if (cameraPart2 != null) cameraPart2.SetActive(cameraPartWasActive);
        ResetFocus();
        if (systemManagerScript != null)
        {
            if (systemManagerScript.cameraHUDFrame != null) systemManagerScript.cameraHUDFrame.SetActive(false);
            if (systemManagerScript.polaroidAnimator != null) systemManagerScript.polaroidAnimator.SetBool("ReplaceFilm", false);
            if (systemManagerScript.polaroidPrintAnimator != null) systemManagerScript.polaroidPrintAnimator.SetBool("PrintPhoto", false);
        }
    }

    /// <summary>
    /// While the system manager reports the camera as open, closing goes through its QuitCamera;
    /// otherwise the session is cancelled here.
    /// </summary>
    void OnDisable()
    {
        if (!initialized) return;
        if (systemManagerScript != null && systemManagerScript.isCameraOpen) systemManagerScript.QuitCamera();
        else CancelCameraSession();
    }

    void OnDestroy()
    {
        if (initialized) CancelCameraSession();
        // Each cached sprite owns a texture loaded for it, so both are destroyed with this object.
        foreach (Sprite sprite in gallerySprites.Values) ReleasePhotoSprite(sprite);
        gallerySprites.Clear();
        galleryImagePaths.Clear();
    }
    /// <summary>
    /// Acts only on the started phase, so holding or releasing the button does not fire again.
    /// </summary>
    public void OnTakePhoto(InputAction.CallbackContext context)
    {
        if (context.started) TryTakePhoto();

    }

    /// <summary>
    /// Returns true only when a capture coroutine starts. A full gallery is checked before film. An
    /// empty roll asks for a reload instead of shooting, and that request may itself be refused by
    /// ReplaceFilm's own checks.
    /// </summary>
    public bool TryTakePhoto()
    {
        if (!photoInputReady || !IsCameraActive || IsBusy || !isActiveAndEnabled || systemManagerScript == null || systemManagerScript.cameraHUDFrame == null
            || !systemManagerScript.cameraHUDFrame.activeInHierarchy || photoCardID == null || playerCamera == null || PolaroidPhotoManager == null
            || photoHUDFrame == null || photoHUDCorners == null || photoCenterPoint == null) return false;

        if (!PolaroidPhotoManager.CanSavePhoto) { CardenSfx.PlayGalleryFull(); ShowPhotoAlert("Photo Gallery Full"); return false; }
        if (!unlimitedDemoFilm && photoCardID.quantity <= 0) { CardenSfx.PlayCameraNoFilm(); ShowPhotoAlert("No Photos"); return false; }
        // A loaded zero-count roll cannot reach the reserve/allocation path. Empty film must be
        // visibly replaced before the next exposure can be requested.
        if (shotsRemainingInRoll <= 0) { ReplaceFilm(); return false; }

        SetState(CameraState.TakingPhoto);

        // The required film is reserved before exposure and never allocated during a shutter callback.
        reservedFilm = photoCardID;
        reservedFilmCharged = !unlimitedDemoFilm;
        // The card is charged before exposure; a capture that is cancelled or fails to save gives
        // it back through RefundReservedFilm.
        if (reservedFilmCharged) reservedFilm.ConsumeQuantity(1);
        // With one shot left this reaches 0, and a saved capture then starts an automatic reload
        // if film cards remain.
        shotsRemainingInRoll--;
        captureSaved = false;
        UpdatePhotoCount();

        if (soundManager.Instance != null) soundManager.Instance.PlayRandom("TakePhoto");
        captureRoutine = StartCoroutine(PhotoCaptureSequence());
        return true;
    }

    /// <summary>
    /// Nothing happens when no film is reserved, so the cancel path and the failed-save path cannot
    /// both refund the same shot. A card is returned only if one was charged, and the int.MaxValue
    /// check keeps the increment from overflowing.
    /// </summary>
    private void RefundReservedFilm()
    {
        if (reservedFilm == null) return;
        var film = reservedFilm;
        reservedFilm = null;
        if (reservedFilmCharged && film.quantity < int.MaxValue) film.SetQuantity(film.quantity + 1);
        reservedFilmCharged = false;
        shotsRemainingInRoll = Mathf.Min(maxPhotosPerRoll, shotsRemainingInRoll + 1);
        UpdatePhotoCount();
    }

    /// <summary>
    /// Runs focus-in, a 0.1 s shutter flash, a centre raycast that picks the subject, and HUD and
    /// canvas hiding. It then waits one frame, captures, restores the canvases and refunds if
    /// nothing was saved. The print animation runs only after a saved shot.
    /// </summary>
    private IEnumerator PhotoCaptureSequence()
    {
        int session = cameraSession;
        CameraFocusInEffect();
        yield return new WaitForSeconds(duration);

        if (PhotoFrameShutter != null) PhotoFrameShutter.SetActive(true);
        yield return new WaitForSeconds(0.1f);
        if (PhotoFrameShutter != null) PhotoFrameShutter.SetActive(false);

        // hit.collider is null when nothing is hit; RecordPhotoSubject returns early on null.
        Physics.Raycast(playerCamera.ViewportPointToRay(new Vector3(0.5f, 0.5f)), out RaycastHit hit, maxDistance);

        systemManagerScript.cameraHUDFrame.SetActive(false);
        if (PhotoHighlightMarker != null) PhotoHighlightMarker.SetActive(false);
        HideCaptureUI();
        // One clean frame renders before CapturePhoto waits for the end of the next frame, so no
        // UI appears in the readback.
        yield return null;

        yield return CapturePhoto(hit.collider);
        RestoreCaptureUI();
        // On a cancelled session, state is left alone because CancelCameraSession has already
        // reset it.
        if (session != cameraSession || !IsCameraActive) yield break;
        if (!captureSaved) { RefundReservedFilm(); ShowPhotoAlert("Could not save photo"); }
        CameraFocusOutEffect();
        systemManagerScript.cameraHUDFrame.SetActive(true);

        // Race-free feedback helper avoids Animator trigger timing.
        if (captureSaved && systemManagerScript.polaroidPrintAnimator != null)
        {
            systemManagerScript.polaroidPrintAnimator.SetBool("PrintPhoto", true);
            yield return new WaitForSeconds(1f);
            systemManagerScript.polaroidPrintAnimator.SetBool("PrintPhoto", false);
        }

        SetState(CameraState.Idle);
        captureRoutine = null;
        // This reload only runs after a saved shot that emptied the roll, and only while at least
        // one film card remains.
        if (captureSaved && shotsRemainingInRoll == 0 && photoCardID.quantity > 0) ReplaceFilm();
    }

    /// <summary>
    /// Holds only the canvases this class disabled, so canvases that were already off stay off.
    /// </summary>
    private readonly List<Canvas> captureCanvases = new List<Canvas>();
    /// <summary>
    /// Per-slot sprite and source path. SetGalleryPhoto compares the path to decide whether the
    /// cached sprite can be reused.
    /// </summary>
    private readonly Dictionary<Image, Sprite> gallerySprites = new Dictionary<Image, Sprite>();
    private readonly Dictionary<Image, string> galleryImagePaths = new Dictionary<Image, string>();
    /// <summary>
    /// Earlier hidden canvases are restored first, so a second hide cannot lose track of them.
    /// </summary>
    private void HideCaptureUI()
    {
        RestoreCaptureUI();
        foreach (Canvas canvas in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
        {
            if (!canvas.enabled) continue;
            captureCanvases.Add(canvas);
            canvas.enabled = false;
        }
    }

    private void RestoreCaptureUI()
    {
        foreach (Canvas canvas in captureCanvases) if (canvas != null) canvas.enabled = true;
        captureCanvases.Clear();
    }

    /// <summary>
    /// Waiting for end of frame lets the frame finish rendering first. Screen size and the survey
    /// view are taken at that moment. Readback completion and PNG encoding are each polled once per
    /// frame, with a session check after each. An encoding exception becomes a null result, which
    /// is passed on to TrySaveEncodedPhoto.
    /// </summary>
    private IEnumerator CapturePhoto(Collider subject)
    {
        yield return new WaitForEndOfFrame();
        if (!IsCameraActive || !PolaroidPhotoManager.CanSavePhoto || Screen.width <= 0 || Screen.height <= 0) yield break;
        int session = cameraSession;
        int width = Screen.width, height = Screen.height;
        BridgeSurveyQuest.View surveyView = BridgeSurveyQuest.Evaluate(playerCamera);
        // One-frame GPU readback keeps full screenshot coverage while PNG work runs entirely off
        // the main thread.
        var readback = RenlaniaScreenReadback.Capture(width, height);
        while (!readback.Done) yield return null;
        if (readback.Pixels == null || session != cameraSession || !IsCameraActive) yield break;
        var encoding = Task.Run(() => {
            try { return RenlaniaScreenReadback.EncodePNG(readback, width, height); }
            catch (Exception) { return null; }
        });
        while (!encoding.IsCompleted) yield return null;
        if (session != cameraSession || !IsCameraActive) yield break;
        captureSaved = PolaroidPhotoManager.TrySaveEncodedPhoto(encoding.Result);
        if (!captureSaved) yield break;
        // Clearing the reservation after a successful save marks the film as spent, so a later
        // cancel cannot refund this shot.
        CardenMilestoneRewards.CardUsed(reservedFilm);
        reservedFilm = null;
        SaveRoll(); RecordPhotoSubject(subject); CardenEarningEvents.Photo(subject);
        BridgeSurveyQuest.RecordSavedPhoto(surveyView);
        AchievementManager.Instance?.IncrementByType(AchievementData.AchievementType.Photography, 1);
    }

    /// <summary>
    /// Only the first photo of each bug's data is recorded; later photos of the same bug do
    /// nothing.
    /// </summary>
    private void RecordPhotoSubject(Collider subject)
    {
        if (subject == null || !subject.CompareTag("QuickGroundBug")) return;
        BugReactionLogic reaction = subject.GetComponentInParent<BugReactionLogic>();
        if (reaction == null || reaction.baseData == null || reaction.baseData.hasBeenPhotographed) return;
        reaction.baseData.hasBeenPhotographed = true;
        FieldGuideProgress.Record(reaction.baseData);
        if (NotificationManager.Instance != null)
        {
            NotificationManager.Instance.ShowQuestDropDown();
            NotificationManager.Instance.PlayQuestNotificationComplete("New Bug photographed!");
        }
    }

    /// <summary>
    /// Refused while busy, inactive or out of film unless demo film is on. isReplacingFilm is set
    /// before anything else so IsBusy blocks the shutter for the whole reload.
    /// </summary>
    public void ReplaceFilm()
    {
        if (!IsCameraActive || IsBusy || photoCardID == null || (!unlimitedDemoFilm && photoCardID.quantity <= 0) || systemManagerScript == null || systemManagerScript.cameraHUDFrame == null || systemManagerScript.polaroidAnimator == null) return;
    
        isReplacingFilm = true;
        BeginCenteredReload();
        systemManagerScript.cameraHUDFrame.SetActive(false);
        systemManagerScript.polaroidAnimator.SetBool("ReplaceFilm", true);
        systemManagerScript.polaroidAnimator.SetInteger("CameraOpen", 3);
        reloadRoutine = StartCoroutine(DelayFilmReplacement());
    }

    private Coroutine alertRoutine;

    /// <summary>
    /// Waits up to 1 s for the animator to enter FilmReplacement. The reload sound is scheduled
    /// only if it gets there, and the sound is dropped if the session ends or reloading stops
    /// first. After 3 s the roll refills from the current film, for example 2 cards giving 2 shots,
    /// and is saved. The HUD returns, and 2 s later cameraPart2 is restored.
    /// </summary>
    private IEnumerator DelayFilmReplacement()
    {
        int session = cameraSession;
        Animator clockworkAnimator = systemManagerScript.polaroidAnimator;
        float entryDeadline = Time.time + 1f;
        while (!clockworkAnimator.GetCurrentAnimatorStateInfo(0).IsName("FilmReplacement")
            && Time.time < entryDeadline)
            yield return null;
        // The reload sound is tied to a point in the clip rather than an animation event.
        if (IsCameraActive && session == cameraSession && clockworkAnimator.GetCurrentAnimatorStateInfo(0).IsName("FilmReplacement"))
            CardenAnimationSfx.AtClip(clockworkAnimator, "FilmReplacement", 0.6066667f, CardenSfx.PlayFilmReload,
                () => this != null && isActiveAndEnabled && IsCameraActive && session == cameraSession && isReplacingFilm);
        systemManagerScript.polaroidAnimator.SetBool("ReplaceFilm", false);
        yield return new WaitForSeconds(3f);
        if (!IsCameraActive || session != cameraSession) yield break;
        shotsRemainingInRoll = ReloadShotCount(unlimitedDemoFilm, photoCardID.quantity);
        SaveRoll();
        if (cameraPart2 != null) cameraPart2.SetActive(false);
        systemManagerScript.polaroidAnimator.SetBool("ReplaceFilm", false);
        systemManagerScript.polaroidAnimator.SetInteger("CameraOpen", 1);
        isReplacingFilm = false;
        systemManagerScript.cameraHUDFrame.SetActive(true);
        EndCenteredReload();
        UpdatePhotoCount();
        yield return new WaitForSeconds(2f);
        if (IsCameraActive && session == cameraSession && cameraPart2 != null) cameraPart2.SetActive(cameraPartWasActive);
        reloadRoutine = null;

    }

    /// <summary>
    /// Only lowers the roll to what the film supports and never raises it. Roll 5 with 3 cards
    /// becomes 3; roll 2 with 8 cards stays 2.
    /// </summary>
    public void checkPhotoStorage()
    {
        if (photoCardID == null) return;

        int availableShots = ReloadShotCount(unlimitedDemoFilm, photoCardID.quantity);
        shotsRemainingInRoll = Mathf.Min(shotsRemainingInRoll, availableShots);

        UpdatePhotoCount();
    }

        // Saves/restores the roll count only; gallery photo paths keep using their own JSON.
    const string RollSaveKey = "Camera.RollShots.v1";
    /// <summary>
    /// The value is clamped before writing, and Save is called immediately so a quit right after a
    /// shot keeps the count.
    /// </summary>
    void SaveRoll()
    {
        CardenSave.SetInt(RollSaveKey, Mathf.Clamp(shotsRemainingInRoll, 0, maxPhotosPerRoll));
        CardenSave.Save();
    }

    /// <summary>
    /// The shown count is also capped by what the current film supports, without changing the
    /// stored roll. With roll 4 and 3 cards it shows "3/5", and the radial fills read 0.6.
    /// </summary>
    public void UpdatePhotoCount()
    {
        photoCount = photoCardID != null ? Mathf.Max(0, photoCardID.quantity) : 0;
        int shotsLeft = Mathf.Clamp(shotsRemainingInRoll, 0, ReloadShotCount(unlimitedDemoFilm, photoCount));

        if (photoCenterPoint != null && photoCenterPoint.TryGetComponent<Image>(out var img))
        {
            img.type = Image.Type.Filled;
            img.fillMethod = Image.FillMethod.Radial360;
            img.fillOrigin = (int)Image.Origin360.Top;
            img.fillClockwise = true;
            img.fillAmount = shotsLeft / (float)maxPhotosPerRoll;
        }

        if (photoCountSlider != null)
        {
            // When the slider has no fill rect, the first child image named "Fill" is adopted as
            // it.
            if (photoCountSlider.fillRect == null)
            {
                foreach (var childImage in photoCountSlider.GetComponentsInChildren<Image>(true))
                {
                    if (childImage.name != "Fill") continue;
                    childImage.type = Image.Type.Filled;
                    childImage.fillMethod = Image.FillMethod.Radial360;
                    photoCountSlider.fillRect = childImage.rectTransform;
                    break;
                }
            }

            photoCountSlider.minValue = 0;
            photoCountSlider.maxValue = maxPhotosPerRoll;
            photoCountSlider.wholeNumbers = true;
            photoCountSlider.SetValueWithoutNotify(shotsLeft);

            if (photoCountSlider.fillRect != null)
            {
                var fillImg = photoCountSlider.fillRect.GetComponent<Image>();
                if (fillImg != null)
                {
                    fillImg.type = Image.Type.Filled;
                    fillImg.fillMethod = Image.FillMethod.Radial360;
                    fillImg.fillAmount = shotsLeft / (float)maxPhotosPerRoll;
                }
            }
        }

        if (photoHUDCount != null)
            photoHUDCount.text = $"{shotsLeft}/{maxPhotosPerRoll}";
    }

    private void ShowPhotoAlert(string message)
    {
        if (emptyPhotoAlertLabel != null)
            emptyPhotoAlertLabel.text = message;

        showMainAlert();
    }

    /// <summary>
    /// Restarting the coroutine gives each new alert the full 2 s even when an earlier alert is
    /// still showing.
    /// </summary>
    public void showMainAlert()
    {
        if (!isActiveAndEnabled || emptyPhotoAlert == null) return;
        if (alertRoutine != null) StopCoroutine(alertRoutine);
        alertRoutine = StartCoroutine(showAlert());
    }

    private IEnumerator showAlert()
    {
        if (emptyPhotoAlert == null) yield break;
        emptyPhotoAlert.SetActive(true);
        // Unscaled time so the "No film" notice still times out if it appears while the game is paused.
        yield return new WaitForSecondsRealtime(2f);

        if (emptyPhotoAlert != null)
            emptyPhotoAlert.SetActive(false);
        alertRoutine = null;

    }

    /// <summary>
    /// Kills running tweens before snapping scales so a tween cannot overwrite them next frame.
    /// Clearing lastHighlightState lets the next hit tint the highlight again.
    /// </summary>
    private void ResetFocus()
    {
        if (photoHUDFrame != null)
        {
            photoHUDFrame.transform.DOKill();
            photoHUDFrame.transform.localScale = originalScaleFrame;
        }

        if (photoHUDCorners != null)
        {
            photoHUDCorners.transform.DOKill();
            photoHUDCorners.transform.localScale = originalScaleCorners;
        }

        if (photoCenterPoint != null)
        {
            photoCenterPoint.transform.DOKill();
            photoCenterPoint.transform.localScale = originalScaleCenter;
        }

        if (highlightImage != null)
        {
            highlightImage.DOKill();
            highlightImage.transform.DOKill();
            highlightImage.color = defaultColor;
            highlightImage.transform.localScale = Vector3.one;
        }

        lastHighlightState = false;
    }

    public void OnPhotoGallery (InputAction.CallbackContext context)
    {
        if (!context.started || !IsCameraActive)
            return;

        systemManagerScript.viewPhotoGallery();
        if (systemManagerScript.IsFieldGuideOpen && FieldGuideNavScript != null)
            FieldGuideNavScript.galleryOpenLogic();

    }
    public void SaveCurrentPhoto(Texture2D texture) => PolaroidPhotoManager.SavePhoto(texture);

    public PolaroidPhotoManager GetPhotoManager() => PolaroidPhotoManager;

    public void LoadSavedPhotoPathsFromJson()
    {
        if (PolaroidPhotoManager != null)
            PolaroidPhotoManager.LoadPhotoPaths();

    }
    
    public void UpdatePhotoPathsInJson()
    {
        if (PolaroidPhotoManager != null)
            PolaroidPhotoManager.SavePhotoPaths();
    }

    /// <summary>
    /// Slots beyond the number of paths get a null path and fall back to the default sprite.
    /// </summary>
    public void LoadSavedPhotosForGallery(List<Image> points, PolaroidPhotoManager manager)
    {
        for (int i = 0; i < points.Count; i++)
        {
            SetGalleryPhoto(points[i], i < manager.GalleryPhotoPaths.Count ? manager.GalleryPhotoPaths[i] : null);
        }
    }

    /// <summary>
    /// The index is clamped to the saved photos, and the page starts at the multiple of the page
    /// size below it. With 4 slots, index 6 and 6 photos, the slots show photos 4 and 5 and the
    /// last two slots fall back to the default sprite.
    /// </summary>
    public void LoadPhotosForCurrentPage()
    {
        LayoutGalleryPhotos();
        int total = PolaroidPhotoManager.GalleryPhotoPaths.Count;
        MasterGalleryIndex = total == 0 ? 0 : Mathf.Clamp(MasterGalleryIndex, 0, total - 1);
        int pageStart = MasterGalleryIndex / GalleryPageSize * GalleryPageSize;

        for (int i = 0; i < galleryDisplayPoints.Count; i++)
            SetGalleryPhoto(galleryDisplayPoints[i], pageStart + i < total ? PolaroidPhotoManager.GalleryPhotoPaths[pageStart + i] : null);
    }

    public void LoadPreviousSetOfPhotos()
    {
        // With 4 slots, index 6 goes to page start 4 minus 4, which is 0. Index 2 would give -4
        // and is floored to 0.
        MasterGalleryIndex = Mathf.Max(0, (MasterGalleryIndex / GalleryPageSize * GalleryPageSize) - GalleryPageSize);
        LoadPhotosForCurrentPage();
    }
    
    
    
    public void LoadNextSetOfPhotos()
    {
        // With 4 slots and index 6, next is 8. It is used with 9 photos but ignored with 8, which
        // leaves the last page showing.
        int next = (MasterGalleryIndex / GalleryPageSize * GalleryPageSize) + GalleryPageSize;
        if (next < PolaroidPhotoManager.GalleryPhotoPaths.Count) MasterGalleryIndex = next;
        LoadPhotosForCurrentPage();
    }

    public void OnNextSetButtonPressed()
    {
        LoadNextSetOfPhotos();
    }

    public void RefreshGalleryForward()
    {
        LoadPhotosForCurrentPage();
    }
    public void RefreshGalleryBackward()
    {
        LoadPhotosForCurrentPage();
    }

    public void ShowPhotoSlot(int index)
    {
        TryShowPhotoSlot(index);
    }

    /// <summary>
    /// An empty gallery resets the index, clears the enlarged photo and returns false. Otherwise
    /// the index is clamped into range before loading.
    /// </summary>
    public bool TryShowPhotoSlot(int index)
    {
        if (FieldGuideNavScript != null) PhotoTitleEditor.Ensure(FieldGuideNavScript);
        int total = PolaroidPhotoManager.GalleryPhotoPaths.Count;
        if (total == 0)
        {
            MasterGalleryIndex = 0;
            SetGalleryPhoto(EnlargedPhoto, null);
            return false;
        }
        MasterGalleryIndex = Mathf.Clamp(index, 0, total - 1);
        return SetGalleryPhoto(EnlargedPhoto, PolaroidPhotoManager.GalleryPhotoPaths[MasterGalleryIndex]);
    }

    /// <summary>
    /// The cache is reused only when the slot already shows this path, its sprite and texture still
    /// exist, and the file is still on disk. Otherwise the slot's fade composite is invalidated,
    /// and the old sprite and texture are destroyed before loading anew. A failed load shows the
    /// default sprite, or hides the image if there is none.
    /// </summary>
    private bool SetGalleryPhoto(Image image, string path)
    {
        if (image == null) return false;
        PhotoTitleEditor.SetCaption(image, PolaroidPhotoManager, path);
        if (image == EnlargedPhoto) PhotoTitleEditor.LayoutPolaroidViewer(image);
        if (!string.IsNullOrEmpty(path)
            && galleryImagePaths.TryGetValue(image, out string loadedPath) && loadedPath == path
            && gallerySprites.TryGetValue(image, out Sprite cached) && cached != null && cached.texture != null
            && File.Exists(path))
        {
            image.sprite = cached;
            image.enabled = true;
            PhotoDevelopmentView.SetPhoto(image, PolaroidPhotoManager, path);
            return true;
        }

        image.GetComponentInParent<GalleryCompositeFade>(true)?.Invalidate();
        galleryImagePaths.Remove(image);
        if (gallerySprites.TryGetValue(image, out Sprite old))
        {
            ReleasePhotoSprite(old);
            gallerySprites.Remove(image);
        }
        Texture2D texture = PolaroidPhotoManager.LoadPhotoTexture(path);
        if (texture == null)
        {
            image.sprite = defaultPhotoSprite;
            image.enabled = defaultPhotoSprite != null;
            PhotoDevelopmentView.SetPhoto(image, PolaroidPhotoManager, null);
            return false;
        }
        Rect rect = new Rect(0f, 0f, texture.width, texture.height);
        if (image == EnlargedPhoto || galleryDisplayPoints.Contains(image))
        {
            // Enlarged/field-guide photos are a fixed square, centred and cropped.
            float fraction = image == EnlargedPhoto ? 1f : 0.9f;
            // For a 1920×1080 texture, a slot uses fraction 0.9: side is min(1920, 1200) = 1200,
            // height is 1080, and x is 360. The enlarged view uses 1080×1080 at x 420.
            float side = Mathf.Min(texture.width, texture.height / fraction),
                visibleHeight = side * fraction;
            rect = new Rect((texture.width - side) * 0.5f, (texture.height - visibleHeight) * 0.5f, side, visibleHeight);
        }
        // A zero pivot places the sprite's origin at the crop's bottom-left corner.
        Sprite created = Sprite.Create(texture, rect, Vector2.zero);
        gallerySprites[image] = created; galleryImagePaths[image] = path; image.sprite = created; image.enabled = true;
        PhotoDevelopmentView.SetPhoto(image, PolaroidPhotoManager, path);
        return true;
    }

    /// <summary>
    /// Each cached sprite was made from its own loaded texture, so the texture is destroyed along
    /// with it.
    /// </summary>
    private static void ReleasePhotoSprite(Sprite sprite)
    {
        if (sprite == null) return;
        if (sprite.texture != null) Destroy(sprite.texture);
        Destroy(sprite);
    }
    /// <summary>
    /// The sound and refresh happen only when the manager actually removed the photo.
    /// </summary>
    public void DeleteCurrentlyViewedPhoto() { if (CommitCurrentlyViewedPhotoDeletion()) { CardenSfx.PlayPhotoDelete(); RefreshAfterPhotoDeletion(); } }

    public bool CommitCurrentlyViewedPhotoDeletion()
    {
        if (!PolaroidPhotoManager.TryDeleteGalleryPhotoAt(MasterGalleryIndex)) return false;

        int total = PolaroidPhotoManager.GalleryPhotoPaths.Count;
        // Deleting the last of 5 photos at index 4 leaves 4 photos, so the index clamps to 3.
        MasterGalleryIndex = total == 0 ? 0 : Mathf.Clamp(MasterGalleryIndex, 0, total - 1);
        return true;
    }

    public void RefreshAfterPhotoDeletion()
    {
        LoadPhotosForCurrentPage();
        // The enlarged viewer is cleared instead of jumping to a neighbouring photo.
        SetGalleryPhoto(EnlargedPhoto, null);
    }

    /// <summary>
    /// Assumes the three HUD objects exist, which TryTakePhoto checks before it gets here. If the
    /// frame is still off its original x scale from an earlier focus, it only punches. Otherwise it
    /// tweens to the fixed focused scales.
    /// </summary>
    public void CameraFocusInEffect()
    {
        photoHUDFrame.transform.DOKill();
        photoHUDCorners.transform.DOKill();
        photoCenterPoint.transform.DOKill();
        
        if (!Mathf.Approximately(photoHUDFrame.transform.localScale.x, originalScaleFrame.x))
        {
            photoHUDFrame.transform.DOPunchScale(Vector3.one * 0.1f, duration, 1, 0.5f);
            photoHUDCorners.transform.DOPunchScale(Vector3.one * 0.1f, duration, 1, 0.5f);
            photoCenterPoint.transform.DOPunchScale(Vector3.one * 0.1f, duration, 1, 0.5f);
            return;
        }
        
        photoHUDFrame.transform.DOScale(new Vector3(35, 2.9f, originalScaleFrame.z), duration).SetEase(Ease.OutQuad);
        photoHUDCorners.transform.DOScale(Vector3.one * 0.8f, duration).SetEase(Ease.OutQuad);
        photoCenterPoint.transform.DOScale(Vector3.one * 1.5f, duration).SetEase(Ease.OutQuad);
    }

    /// <summary>
    /// Returns all three HUD parts to the scales recorded in Start.
    /// </summary>
    void CameraFocusOutEffect()
    {
        photoHUDFrame.transform.DOScale(originalScaleFrame, duration).SetEase(Ease.OutQuad);
        photoHUDCorners.transform.DOScale(originalScaleCorners, duration).SetEase(Ease.OutQuad);
        photoCenterPoint.transform.DOScale(originalScaleCenter, duration).SetEase(Ease.OutQuad);
    }

    /// <summary>
    /// Serializable wrapper that holds a list of path strings as a field of a single object.
    /// </summary>
    [System.Serializable]
    public class SavedPhotoPathList
    {
        public List<string> paths = new List<string>();
    }


}
