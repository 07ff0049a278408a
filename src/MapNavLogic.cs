using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

/// <summary>
/// Controls highlighting for pinned locations on the map. Selection is global
/// and permanent (unlike hover selection): the highlight only moves when the
/// player presses the Forward or Back bindings while the map is open, and it
/// wraps around at the ends of the list.
/// 
/// The Forward and Back actions must be routed to OnForward and OnBack.
/// </summary>
public class MapNavLogic : MonoBehaviour
{
    /// <summary>
    /// Indexes into this array are the slot numbers passed to MapManager, so its order must match
    /// the saved slots.
    /// </summary>
    public SpriteRenderer[] MapPinnedPositions;
    public Color normalColor = Color.white;
    public Color highlightColor = Color.yellow;

    [Range(0f, 1f)]
    public float normalAlpha = 0.3f;

    [Range(0f, 1f)]
    public float highlightAlpha = 1f;

    /// <summary>
    /// Can be -1 after a search finds no saved slot; every use checks IsSavedSlot first.
    /// </summary>
    private int currentIndex = 0;

    private systemManager menuManager;
    private Transform mapViewAnchor;
    private Transform authoredMapParent;
    private int authoredMapSibling;
    private MapManager mapManager;

    private Transform[] cardTransforms;
    private Vector3[] restScales;
    private Quaternion[] restRotations;
    private Transform[] paperClips;
    private Vector3[] paperClipScales;
    private Matrix4x4[] paperClipMapMatrices;
    private Vector3[] paperClipLocalPositions;
    private Quaternion[] paperClipLocalRotations;
    private bool wasOpen;
    private float selectionTime;

    /// <summary>
    /// Seconds of unscaled time the select button must stay down before the held pin is removed.
    /// </summary>
    private const float RemoveHoldDuration = 0.8f;
    private InputAction heldSelectAction;
    private ButtonControl heldSelectControl;
    private float holdStarted;
    /// <summary>
    /// -1 means no hold is in progress; otherwise the slot that was selected when the press
    /// started.
    /// </summary>
    private int heldSlot = -1;

    public static MapNavLogic Instance { get; private set; }

    void OnEnable()
    {
        // Claim the singleton slot if no controller holds it yet.
        if (Instance == null)
        {
            Instance = this;
        }

        MatchMapSpriteLighting();
    }

    /// <summary>
    /// Gives every sprite of the map the material of the first pinned position,
    /// so the whole map is lit alike and casts no shadows.
    /// </summary>
    void MatchMapSpriteLighting()
    {
        // Runs from both OnEnable and Start because the menu manager may not be found until Start.
        if (MenuManager == null || MenuManager.MapAnimator == null || MapPinnedPositions == null)
        {
            return;
        }

        Material litMaterial = null;
        foreach (SpriteRenderer pin in MapPinnedPositions)
        {
            if (pin != null && pin.sharedMaterial != null)
            {
                litMaterial = pin.sharedMaterial;
                break;
            }
        }

        if (litMaterial == null)
        {
            return;
        }

        foreach (SpriteRenderer mapSprite in MenuManager.MapAnimator.GetComponentsInChildren<SpriteRenderer>(true))
        {
            mapSprite.sharedMaterial = litMaterial;
            mapSprite.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mapSprite.receiveShadows = false;
        }
    }

    void Start()
    {
        MatchMapSpriteLighting();
        UpdateHighlight();
    }

    public int CurrentIndex { get { return currentIndex; } }

    systemManager MenuManager
    {
        get
        {
            if (menuManager == null)
            {
                menuManager = systemManager.Instance != null ? systemManager.Instance : Object.FindAnyObjectByType<systemManager>();
            }
            return menuManager;
        }
    }
    bool IsMapOpen => MenuManager != null && MenuManager.mapOpen;

    /// <summary>
    /// Remembers the Map object's authored hierarchy position and moves it under an
    /// anchor on the given camera that keeps its pose relative to the authored camera.
    /// </summary>
    public bool LockToViewCamera(Camera camera)
    {
        if (camera == null)
        {
            return false;
        }

        // Once the anchor exists, only re-parent it so a changed main camera still carries the
        // map.
        if (mapViewAnchor != null)
        {
            if (mapViewAnchor.parent != camera.transform)
            {
                mapViewAnchor.SetParent(camera.transform, false);
            }
            return true;
        }

        Transform authoredParent = transform.parent;
        CinemachineCamera cameraComponent = authoredParent != null
            ? authoredParent.GetComponentInParent<CinemachineCamera>(true)
            : null;
        if (cameraComponent == null)
        {
            return false;
        }

        // Measured before any re-parenting, while the map still sits under its authored camera.
        Matrix4x4 mapToCamera = RelativeLocalMatrix(authoredParent, cameraComponent.transform);
        authoredMapParent = authoredParent;
        authoredMapSibling = transform.GetSiblingIndex();
        mapViewAnchor = new GameObject("Map View Anchor").transform;
        mapViewAnchor.SetParent(camera.transform, false);
        // Column 3 of a TRS matrix is its translation.
        mapViewAnchor.localPosition = mapToCamera.GetColumn(3);
        mapViewAnchor.localRotation = mapToCamera.rotation;
        mapViewAnchor.localScale = mapToCamera.lossyScale;
        transform.SetParent(mapViewAnchor, false);
        return true;
    }

    void UpdateViewAnchor()
    {
        // Only the controller living on the map animator's own object moves the map.
        if (!Application.isPlaying || MenuManager == null || MenuManager.MapAnimator == null ||
            MenuManager.MapAnimator.gameObject != gameObject)
        {
            return;
        }

        // When the authored parent is deactivated, the map goes back under it so it hides along
        // with it.
        if (authoredMapParent != null && !authoredMapParent.gameObject.activeInHierarchy)
        {
            RestoreViewParent();
            return;
        }

        LockToViewCamera(Camera.main);
    }

    void RestoreViewParent()
    {
        Transform anchor = mapViewAnchor;
        Transform parent = authoredMapParent;
        // Cleared first so a repeat call, or OnDisable fired during the move, finds nothing left
        // to restore.
        mapViewAnchor = authoredMapParent = null;
        if (parent != null)
        {
            transform.SetParent(parent, false);
            // Restores the sibling index so the authored draw and child order is kept.
            transform.SetSiblingIndex(authoredMapSibling);
        }
        if (anchor != null)
        {
            if (Application.isPlaying)
            {
                Destroy(anchor.gameObject);
            }
            else
            {
                DestroyImmediate(anchor.gameObject);
            }
        }
    }

    void CancelSelectHold()
    {
        heldSlot = -1;
        heldSelectAction = null;
        heldSelectControl = null;
    }

    void UpdateSelectHold()
    {
        if (heldSlot < 0)
        {
            return;
        }

        // Any of these ends the hold: map closed, game paused, focus lost, button up, selection
        // moved, or the slot emptied.
        if (!IsMapOpen || CardenPauseMenu.IsPaused || !Application.isFocused ||
            heldSelectAction == null || !heldSelectAction.enabled || heldSelectControl == null ||
            !heldSelectControl.isPressed || heldSlot != currentIndex || !IsSavedSlot(heldSlot))
        {
            CancelSelectHold();
            return;
        }

        if (Time.unscaledTime - holdStarted < RemoveHoldDuration)
        {
            return;
        }
        // Protected pins are never removed; the hold simply waits until release, which then
        // travels there.
        if (mapManager.IsProtectedProjectPin(heldSlot))
        {
            return;
        }

        RemoveHeldPin();
    }

    void RemoveHeldPin()
    {
        int removedSlot = heldSlot;
        // Cleared before removal so a later cancel event does not act on the removed slot.
        CancelSelectHold();
        if (mapManager.RemovePin(removedSlot, true))
        {
            // Moves on to the next saved slot after the removed one, or -1 when none are left.
            currentIndex = FindSavedSlot(removedSlot, 1);
            selectionTime = Time.unscaledTime;
            UpdateHighlight();
        }
    }

    void OnApplicationFocus(bool focused)
    {
        if (!focused)
        {
            CancelSelectHold();
        }
    }

    bool IsSavedSlot(int index)
    {
        if (mapManager == null)
        {
            // Looked up lazily because MapManager may be created after this component.
            mapManager = MapManager.Instance != null ? MapManager.Instance : Object.FindAnyObjectByType<MapManager>();
        }

        return MapPinnedPositions != null && index >= 0 && index < MapPinnedPositions.Length &&
               MapPinnedPositions[index] != null && mapManager != null && mapManager.HasSavedLocation(index);
    }

    /// <summary>
    /// Searches up to count steps from start, excluding start until the last step wraps back to it;
    /// returns -1 when the array is empty or nothing is saved.
    /// </summary>
    int FindSavedSlot(int start, int direction)
    {
        int count = MapPinnedPositions == null ? 0 : MapPinnedPositions.Length;
        for (int offset = 1; offset <= count; offset++)
        {
            // Double modulo keeps the result non-negative for negative steps, e.g. start 0,
            // direction -1, count 5 gives 4.
            int candidate = ((start + (direction * offset)) % count + count) % count;
            if (IsSavedSlot(candidate))
            {
                return candidate;
            }
        }
        return -1;
    }

    public void MoveSelection(int direction)
    {
        if (!IsMapOpen || direction == 0) return;
        CancelSelectHold();
        currentIndex = FindSavedSlot(currentIndex, direction > 0 ? 1 : -1);
        selectionTime = Time.unscaledTime;
        UpdateHighlight();
    }

    // ----- Pinned-card animation -----
    // The highlighted card eases toward a slightly larger scale and sways briefly after
    // each selection change. The effect is written on top of the scales and rotations
    // captured below, which are restored when the component is disabled.

    void CacheCardPoses()
    {
        if (MapPinnedPositions == null) return;
        // Poses are captured only once per pin list length, so rest poses are not overwritten by
        // animated ones.
        if (cardTransforms != null && cardTransforms.Length == MapPinnedPositions.Length) return;

        cardTransforms = new Transform[MapPinnedPositions.Length];
        restScales = new Vector3[cardTransforms.Length];
        restRotations = new Quaternion[cardTransforms.Length];
        paperClips = new Transform[cardTransforms.Length];
        paperClipScales = new Vector3[cardTransforms.Length];
        paperClipMapMatrices = new Matrix4x4[cardTransforms.Length];
        paperClipLocalPositions = new Vector3[cardTransforms.Length];
        paperClipLocalRotations = new Quaternion[cardTransforms.Length];
        for (int i = 0; i < cardTransforms.Length; i++)
        {
            if (MapPinnedPositions[i] == null) continue;
            Transform card = MapPinnedPositions[i].transform.parent;
            // A NavSlot- holder above the card, when present, is the visible card.
            if (card != null && card.parent != null && card.parent.name.StartsWith("NavSlot-"))
                card = card.parent;
            cardTransforms[i] = card;
            if (card == null) continue;
            restScales[i] = card.localScale;
            restRotations[i] = card.localRotation;
            // The paper clip sits under the card's "Accessories" child.
            paperClips[i] = card.Find("Accessories/PaperClip");
            if (paperClips[i] != null)
            {
                Transform clip = paperClips[i];
                paperClipScales[i] = clip.localScale;
                paperClipLocalPositions[i] = clip.localPosition;
                paperClipLocalRotations[i] = clip.localRotation;
                paperClipMapMatrices[i] = RelativeLocalMatrix(clip, card);
            }
        }
    }

    void LateUpdate()
    {
        UpdateViewAnchor();
        UpdateSelectHold();
        CacheCardPoses();

        bool open = IsMapOpen;
        if (open)
        {
            // Opening restores the permanent selection (clamped to a valid slot) and restarts its sway.
            if (!wasOpen || !IsSavedSlot(currentIndex))
            {
                // FindSavedSlot(-1, 1) starts its search at slot 0.
                if (!IsSavedSlot(currentIndex))
                    currentIndex = FindSavedSlot(-1, 1);
                selectionTime = Time.unscaledTime;
                UpdateHighlight();
            }
        }
        wasOpen = open;

        if (cardTransforms == null) return;

        // Frame-rate independent smoothing: at 60 fps about 26% of the remaining gap closes each
        // frame.
        float ease = 1f - Mathf.Exp(-18f * Time.unscaledDeltaTime);
        float pulse = Time.unscaledTime - selectionTime;
        // A quick decaying sway travels with the highlight; the growth settles on the pin.
        float sway = pulse < 0.45f ? Mathf.Sin(pulse / 0.45f * Mathf.PI * 4f) * 2f * (1f - pulse / 0.45f) : 0f;

        for (int i = 0; i < cardTransforms.Length; i++)
        {
            Transform card = cardTransforms[i];
            if (card == null) continue;
            bool active = open && i == currentIndex && IsSavedSlot(i);
            card.localScale = Vector3.Lerp(card.localScale, restScales[i] * (active ? 1.1f : 1f), ease);
            // The shake grows to 3 degrees over the hold duration as feedback that removal is
            // coming.
            float held = heldSlot == i
                ? Mathf.Sin((Time.unscaledTime - holdStarted) * 40f) * Mathf.Clamp01((Time.unscaledTime - holdStarted) / RemoveHoldDuration) * 3f
                : 0f;
            card.localRotation = Quaternion.Slerp(card.localRotation, restRotations[i] * Quaternion.Euler(0f, 0f, active ? sway + held : 0f), ease);
            AnchorPaperClip(i);
        }
    }

    static Matrix4x4 RelativeLocalMatrix(Transform child, Transform ancestor)
    {
        Matrix4x4 relative = Matrix4x4.identity;
        for (Transform current = child; current != null && current != ancestor; current = current.parent)
            relative = Matrix4x4.TRS(current.localPosition, current.localRotation, current.localScale) * relative;
        return relative;
    }

    /// <summary>
    /// Reapplies the paper clip pose as measured at caching time in the card's local space,
    /// independent of how deep the Accessories hierarchy is in a given pin prefab.
    /// </summary>
    void AnchorPaperClip(int i)
    {
        Transform clip = paperClips[i];
        Transform card = cardTransforms[i];
        if (clip == null || card == null) return;
        // Compose the animated/rest card delta explicitly and skip the frame when it cannot be inverted.
        Matrix4x4 liveCard = Matrix4x4.TRS(Vector3.zero, card.localRotation, card.localScale);
        Matrix4x4 restCard = Matrix4x4.TRS(Vector3.zero, restRotations[i], restScales[i]);
        Matrix4x4 currentToRest = liveCard * RelativeLocalMatrix(clip.parent, card);
        // A zero card scale gives a singular matrix; the clip keeps last frame's pose instead.
        if (Mathf.Abs(currentToRest.determinant) < 1e-8f) return;
        // Cancels the card's live scale and rotation so the clip keeps the pose it had on the
        // resting card.
        Matrix4x4 clipToRest = currentToRest.inverse * restCard * paperClipMapMatrices[i];
        clip.localPosition = clipToRest.GetColumn(3);
        clip.localRotation = clipToRest.rotation;
        clip.localScale = clipToRest.lossyScale;
    }

    // Restore every card and paper clip to its cached pose when the component is
    // disabled, and always discard the cache.
    void OnDisable()
    {
        // Leave the hierarchy alone while the view anchor itself is being deactivated.
        if (!(Application.isPlaying && mapViewAnchor != null && !mapViewAnchor.gameObject.activeInHierarchy))
        {
            RestoreViewParent();
        }

        CancelSelectHold();

        if (cardTransforms != null)
        {
            for (int i = 0; i < cardTransforms.Length; i++)
            {
                if (cardTransforms[i] != null)
                {
                    cardTransforms[i].localScale = restScales[i];
                    cardTransforms[i].localRotation = restRotations[i];
                    if (paperClips != null && i < paperClips.Length && paperClips[i] != null)
                    {
                        paperClips[i].localScale = paperClipScales[i];
                        paperClips[i].localPosition = paperClipLocalPositions[i];
                        paperClips[i].localRotation = paperClipLocalRotations[i];
                    }
                }
            }
        }
        // Dropped so the next enable recaptures rest poses from the restored transforms.
        cardTransforms = null;
        wasOpen = false;
    }

    public void OnForward(InputAction.CallbackContext context)
    {
        if (context.started)
        {
            MoveSelection(1);
        }
    }

    public void OnBack(InputAction.CallbackContext context)
    {
        if (context.started)
        {
            MoveSelection(-1);
        }
    }

    public bool SelectCurrentLocation()
    {
        if (!IsMapOpen || !IsSavedSlot(currentIndex))
        {
            return false;
        }

        MapManager manager = MapManager.Instance != null ? MapManager.Instance : Object.FindAnyObjectByType<MapManager>();
        if (manager == null || !manager.NavigateToSlot(currentIndex))
        {
            return false;
        }

        CloseMap();
        return true;
    }

    public void OnSelect(InputAction.CallbackContext context)
    {
        if (context.started && IsMapOpen && !CardenPauseMenu.IsPaused && IsSavedSlot(currentIndex))
        {
            heldSlot = currentIndex;
            holdStarted = Time.unscaledTime;
            heldSelectAction = context.action;
            heldSelectControl = context.control as ButtonControl;
            return;
        }

        if (context.canceled && heldSlot >= 0)
        {
            // A cancel that arrives while the control is still pressed, such as an action being
            // disabled, is treated as an aborted gesture.
            bool buttonReleased = heldSelectControl != null && !heldSelectControl.isPressed;
            bool protectedPin = mapManager != null && mapManager.IsProtectedProjectPin(heldSlot);
            // A short press, or any release on a protected pin, travels to the location.
            bool completedGesture = buttonReleased && context.action.enabled && Application.isFocused &&
                !CardenPauseMenu.IsPaused && heldSlot == currentIndex &&
                (protectedPin || Time.unscaledTime - holdStarted < RemoveHoldDuration);
            // Checked again on release in case LateUpdate has not yet removed the pin after a full
            // hold.
            bool removedPin = buttonReleased && context.action.enabled && Application.isFocused && IsMapOpen &&
                !CardenPauseMenu.IsPaused && heldSlot == currentIndex && IsSavedSlot(heldSlot) &&
                !protectedPin && Time.unscaledTime - holdStarted >= RemoveHoldDuration;
            if (removedPin)
            {
                RemoveHeldPin();
                return;
            }

            CancelSelectHold();
            if (completedGesture)
            {
                SelectCurrentLocation();
            }
        }
    }

    void CloseMap()
    {
        CancelSelectHold();
        if (!IsMapOpen)
        {
            return;
        }
        // OnMapOpen acts as a toggle; it is only called while the map is open, so here it closes
        // it.
        MenuManager.OnMapOpen();
    }

    /// <summary>
    /// Binding for a "CloseMap" action: closes the open map through
    /// systemManager.OnMapOpen, unless the tutorial has not fully unpacked yet.
    /// </summary>
    public void OnCloseMap(InputAction.CallbackContext context)
    {
        if (!context.started)
        {
            return;
        }
        // Closing is ignored until the tutorial has fully unpacked.
        if (TutorialDialogueManager.Instance != null && !TutorialDialogueManager.Instance.hasFullyUnpacked)
        {
            return;
        }
        CloseMap();
    }

    /// <summary>
    /// Binding for a "MapEdit" action. The input is read but not acted upon.
    /// </summary>
    public void OnEdit(InputAction.CallbackContext context)
    {
        _ = context.phase;
    }

    /// <summary>
    /// Sets the alpha of the pinned positions so that the currently selected pin gets
    /// highlightAlpha and every other pin gets normalAlpha.
    /// </summary>
    void UpdateHighlight()
    {
        if (MapPinnedPositions == null || MapPinnedPositions.Length == 0)
        {
            return;
        }

        if (!IsSavedSlot(currentIndex))
        {
            currentIndex = FindSavedSlot(-1, 1);
        }

        for (int i = 0; i < MapPinnedPositions.Length; i++)
        {
            if (MapPinnedPositions[i] == null)
            {
                continue;
            }

            Color c = MapPinnedPositions[i].color;

            if (i == currentIndex)
            {
                c.a = highlightAlpha;
            }
            else
            {
                c.a = normalAlpha;
            }

            MapPinnedPositions[i].color = c;
        }
    }

    /// <summary>
    /// Enforces a single controller for the highlighted location. If the map animator's
    /// own controller is active elsewhere, or another instance already holds the
    /// singleton, this one disables itself, so the highlight is always controlled by
    /// exactly one component at a time.
    /// </summary>
    void Awake()
    {
        systemManager found = systemManager.Instance != null ? systemManager.Instance : Object.FindAnyObjectByType<systemManager>();
        MapNavLogic authored = found != null && found.MapAnimator != null ? found.MapAnimator.GetComponent<MapNavLogic>() : null;
        if (authored != null && authored != this && authored.gameObject.activeInHierarchy)
        {
            // Exactly one card controller may observe the global pin list.
            enabled = false;
            return;
        }

        if (Instance != null && Instance != this)
        {
            // The map animator's own controller takes over from a stale singleton.
            if (authored == this)
            {
                Instance.enabled = false;
            }
            else
            {
                enabled = false;
                return;
            }
        }

        Instance = this;
    }

    void OnDestroy()
    {
        if (mapViewAnchor != null)
        {
            if (Application.isPlaying)
            {
                Destroy(mapViewAnchor.gameObject);
            }
            else
            {
                DestroyImmediate(mapViewAnchor.gameObject);
            }
        }
        if (Instance == this)
        {
            Instance = null;
        }
    }
}
