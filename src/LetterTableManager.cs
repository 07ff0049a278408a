/*
 * Runs a letter-table station. It finds the tagged station in the scene, wires its animator and
 * letter UI children, loads one ending letter, and lets the player stamp it accepted or declined.
 * Control runs from startLetterTable, which opens the table and saves the cursor state, through
 * input callbacks that hand off to a LetterStampSelection component, to ConfirmStamp. ConfirmStamp
 * starts the ApprovedLetter coroutine, which drives animator parameters, records progress and
 * shows credits. The isOpen and isAnimating flags gate input, and CloseLetterTable stops
 * coroutines and clears the animator parameters the other methods set. EnsureStationReferences
 * must succeed before the UI lookups, because FindComponent dereferences LetterTableAnim.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using System.Collections;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class LetterTableManager : MonoBehaviour
{
/// <summary>
/// Singleton: Awake destroys any later duplicate, and OnDestroy clears the reference only when this
/// instance owns it.
/// </summary>
public static LetterTableManager Instance { get; private set; }
    [Header("Progress")]
    public int currentLevel;
public int lettersToShow = 3;
/// <summary>
/// Holds at most one entry, the demo ending letter, because LoadRandomLettersForLevel adds nothing
/// else.
/// </summary>
private List<LetterSO> currentLetterGroup = new List<LetterSO>();
    public GameObject approvalSign;
    public GameObject Stickers;
    public GameObject LetterTableHUD;

    [Header("Letter Data")]
    public List<LetterSO> allLetters;
    public LetterSO demoEndingLetter;
    public Animator LetterTableAnim;
    /// <summary>
    /// Only ever set to 0, in LoadRandomLettersForLevel, so it is a valid index whenever the group
    /// is non-empty.
    /// </summary>
    private int currentLetterIndex = 0;

    public bool IsFinishing => isOpen && isAnimating;
    /// <summary>
    /// True when the shown letter is the ending letter; ConfirmStamp and ApprovedLetter then refuse
    /// a decline. The Count check guards the index.
    /// </summary>
    public bool AcceptOnly => demoEndingLetter != null && currentLetterGroup.Count > 0 && currentLetterGroup[currentLetterIndex] == demoEndingLetter;

    /// <summary>
    /// A station counts only while the player is interacting with it and it is active and tagged
    /// "LetterTable".
    /// </summary>
    public static bool CanUseLetterAtStation(bool interacting, GameObject station)
    {
        return interacting && station != null && station.activeInHierarchy && station.CompareTag("LetterTable");
    }

    public static bool IsAtLetterTable => ToolSystem.Instance != null &&
        CanUseLetterAtStation(ToolSystem.Instance.isInteractingWithObject, ToolSystem.Instance.collidingObj);

    /// <summary>
    /// Every gate must hold: not paused, at the table, open, no animation running, and a letter
    /// loaded. A running stamp or switch sequence therefore blocks all stamp input.
    /// </summary>
    public bool CanChooseStamp => !CardenPauseMenu.IsPaused && IsAtLetterTable && isOpen && !isAnimating && HasMail && currentLetterGroup.Count > 0;

    /// <summary>
    /// Finds or adds the selection component on first use and re-initializes it with this manager
    /// on every call.
    /// </summary>
    void EnsureStampSelection()
    {
        if (stampSelection == null)
            stampSelection = GetComponent<LetterStampSelection>();
        if (stampSelection == null)
            stampSelection = gameObject.AddComponent<LetterStampSelection>();
        stampSelection.Initialize(this);
    }

    CardID LetterCard => CardManager.Instance != null ? CardManager.Instance.GetCardById(97) : null;

    [Header("UI Elements")]
    public TextMeshProUGUI senderLabel;

    public SpriteRenderer logoImage1;

    public SpriteRenderer logoImage2;
    public TextMeshProUGUI bodyLabel;
    public TextMeshProUGUI signOffLabel;

    public TextMeshProUGUI pageIndicator;
    /// <summary>
    /// Mail depends only on the ending letter being assigned or loaded from Resources.
    /// </summary>
    bool HasMail => demoEndingLetter != null;

    void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    /// <summary>
    /// The duplicate check runs before any setup so a second instance never overwrites Instance;
    /// the letter stays hidden until the table is opened.
    /// </summary>
    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        EnsureStationReferences();
        SetLetterVisible(false);
    }

    /// <summary>
    /// Artwork is aligned on every tagged station (no owner passed), and the letter is loaded and
    /// displayed so the labels are filled before the first open.
    /// </summary>
    void Start()
    {
        EnsureStationReferences();
        AlignTabletopArtwork();
        LoadRandomLettersForLevel();
        DisplayCurrentLetter();
    }

    /// <summary>
    /// Returns false and leaves all fields unchanged when no tagged station or suitable animator is
    /// found.
    /// </summary>
    public bool EnsureStationReferences(GameObject station = null)
    {
        if (station == null)
        {
            var hq = HQWallPhotoDisplay.Instance;
            // Searches the children of hq3, inactive ones included, when the HQ display exists;
            // otherwise it searches every transform in the scene.
            var scene = hq != null && hq.hq3 != null ? hq.hq3.GetComponentsInChildren<Transform>(true) : FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (var transform in scene)
            {
                if (!transform.CompareTag("LetterTable"))
                    continue;
                station = transform.gameObject;
                // Stops at the first active tagged station. If none is active, the last tagged one
                // seen stays selected: with inactive A then inactive B, station ends as B.
                if (station.activeInHierarchy)
                    break;
            }
        }
        // Also rejects a passed-in object, such as the tool system's colliding object, that is not
        // tagged.
        if (station == null || !station.CompareTag("LetterTable"))
            return false;

        Animator animator = null;
        // Takes the first animator that has a "Right Letter" child; all the UI paths below are
        // relative to that animator.
        foreach (var candidate in station.GetComponentsInChildren<Animator>(true))
            if (candidate.transform.Find("Right Letter"))
            { animator = candidate; break; }
        if (animator == null)
            return false;

        LetterTableAnim = animator;
        // A missing path yields a null field, which DisplayCurrentLetter and the other users check
        // before writing.
        senderLabel = FindComponent<TextMeshProUGUI>("Right Letter/TopPivot/Top/TopText/Dear x");
        bodyLabel = FindComponent<TextMeshProUGUI>("Right Letter/Middle/MiddleText");
        signOffLabel = FindComponent<TextMeshProUGUI>("Right Letter/BottomPivot/Bottom/BottomText");
        logoImage1 = FindComponent<SpriteRenderer>("Right Letter/TopPivot/Top/TopText/Logo");
        logoImage2 = FindComponent<SpriteRenderer>("Right Letter/BottomPivot/Bottom/Logo (1)");
        Sticker1 = FindComponent<Image>("Stickers/Sticker1");
        Sticker2 = FindComponent<Image>("Stickers/Sticker2");
        var approval = animator.transform.Find("Right Letter/Middle/Approval");
        approvalSign = approval != null ? approval.gameObject : null;
        var stickers = animator.transform.Find("Stickers");
        Stickers = stickers != null ? stickers.gameObject : null;
        AlignTabletopArtwork(station);
        return true;
    }

    /// <summary>
    /// Fits the tabletop artwork sprite to the top face of the table mesh. It takes world-space
    /// vertices near the highest point, measures their extent along two horizontal axes, then
    /// centers, orients and scales the sprite to that rectangle.
    /// </summary>
    public static void AlignTabletopArtwork(GameObject owner = null)
    {
        var stations = owner != null ? new[] { owner.transform } : FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (var station in stations)
        {
            if (!station.CompareTag("LetterTable"))
                continue;
            var artwork = station.Find("Letter Table/AnimLayer/Top Piece/craftCardBackNew");
            var sprite = artwork != null ? artwork.GetComponent<SpriteRenderer>() : null;
            var model = station.Find("Model/Body_01_(5)");
            var tabletop = model != null ? model.GetComponent<MeshFilter>() : null;
            if (sprite == null || sprite.sprite == null || tabletop == null || tabletop.sharedMesh == null)
                continue;

            Vector3[] vertices;
            // Vertex data of a non-readable mesh cannot be read, so the eight bounds corners stand
            // in; bits 0–2 of i pick the sign per axis, e.g. i=5 (101) gives (+x, -y, +z).
            if (tabletop.sharedMesh.isReadable)
                vertices = tabletop.sharedMesh.vertices;
            else
            {
                var bounds = tabletop.sharedMesh.bounds;
                vertices = new Vector3[8];
                for (int i = 0; i < 8; i++)
                    vertices[i] = bounds.center + Vector3.Scale(bounds.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            }

            float top = float.NegativeInfinity;
            foreach (var vertex in vertices)
                top = Mathf.Max(top, model.TransformPoint(vertex).y);

            var points = new List<Vector3>();
            foreach (var vertex in vertices)
            {
                var point = model.TransformPoint(vertex);
                // The 0.055 tolerance keeps every vertex of a slightly uneven or bevelled top
                // face, not just the single highest one.
                if (point.y >= top - 0.055f)
                    points.Add(point);
            }
            // Fewer than three points cannot span an area to fit the sprite to.
            if (points.Count < 3)
                continue;

            // If model.right is nearly vertical, its flattened projection normalizes to zero, so
            // the sqrMagnitude test falls back to model.up and gives up if both are degenerate.
            Vector3 axisA = Vector3.ProjectOnPlane(model.right, Vector3.up).normalized;
            if (axisA.sqrMagnitude < 0.1f)
                axisA = Vector3.ProjectOnPlane(model.up, Vector3.up).normalized;
            if (axisA.sqrMagnitude < 0.1f)
                continue;

            Vector3 axisB = Vector3.Cross(axisA, Vector3.up).normalized;
            float minA = float.PositiveInfinity, maxA = float.NegativeInfinity, minB = minA, maxB = maxA;
            foreach (var point in points)
            {
                // Dot products with the two orthogonal horizontal axes give the face's extent; the
                // center is rebuilt from the midpoints of those ranges.
                float a = Vector3.Dot(point, axisA), b = Vector3.Dot(point, axisB);
                minA = Mathf.Min(minA, a); maxA = Mathf.Max(maxA, a);
                minB = Mathf.Min(minB, b); maxB = Mathf.Max(maxB, b);
            }
            // Raised 0.005 above the surface so the sprite is not coplanar with the mesh;
            // LookRotation points the sprite's forward up and its up along axisB.
            artwork.SetPositionAndRotation(axisA * ((minA + maxA) * 0.5f) + axisB * ((minB + maxB) * 0.5f) +
                Vector3.up * (top + 0.005f), Quaternion.LookRotation(Vector3.up, axisB));

            var artSize = sprite.sprite.bounds.size;
            var artScale = sprite.transform.localScale;
            // World size is measured through TransformVector so parent scaling counts. Example:
            // span 1.0, measured width 0.5, scale.x 2 gives 2*1*0.98/0.5 = 3.92, a width of 0.98,
            // i.e. 98% of the face.
            float worldWidth = sprite.transform.TransformVector(Vector3.right * artSize.x).magnitude;
            float worldHeight = sprite.transform.TransformVector(Vector3.up * artSize.y).magnitude;
            if (worldWidth > 0.0001f && worldHeight > 0.0001f)
                sprite.transform.localScale = new Vector3(artScale.x * (maxA - minA) * 0.98f / worldWidth, artScale.y * (maxB - minB) * 0.98f / worldHeight, artScale.z);
        }
    }

    /// <summary>
    /// Requires LetterTableAnim to be set; paths are looked up under the animator's transform.
    /// </summary>
    T FindComponent<T>(string path) where T : Component
    {
        var target = LetterTableAnim.transform.Find(path);
        return target != null ? target.GetComponent<T>() : null;
    }

    /// <summary>
    /// Does nothing until the station references have been found.
    /// </summary>
    void SetLetterVisible(bool visible)
    {
        if (LetterTableAnim == null)
            return;
        Transform letter = LetterTableAnim.transform.Find("Right Letter");
        if (letter != null) letter.gameObject.SetActive(visible);
    }

    /// <summary>
    /// Falls back to loading "DemoEndingLetter" from Resources when no letter was assigned; the
    /// group ends up holding that letter or nothing.
    /// </summary>
    void LoadRandomLettersForLevel()
    {
        if (demoEndingLetter == null)
            demoEndingLetter = Resources.Load<LetterSO>("DemoEndingLetter");
        currentLetterGroup.Clear();
        if (demoEndingLetter != null)
            currentLetterGroup.Add(demoEndingLetter);

        // Always start at the first letter in the group
        currentLetterIndex = 0;
    }
    /// <summary>
    /// Clears any previous stamp choice and reply mark first. With no mail the body shows a
    /// placeholder and the indicator reads "0 / 0"; with the single ending letter it reads "1 / 1".
    /// </summary>
    void DisplayCurrentLetter()
    {
        if (stampSelection != null)
            stampSelection.ResetSelection();
        if (replyMark != null)
            replyMark.gameObject.SetActive(false);
        bool hasMail = currentLetterGroup.Count > 0 && HasMail;
        LetterSO current = hasMail ? currentLetterGroup[currentLetterIndex] : null;

        if (senderLabel != null) senderLabel.text = current != null ? current.senderName : "";
        if (logoImage1 != null) logoImage1.sprite = current != null ? current.logoImage1 : null;
        if (logoImage2 != null) logoImage2.sprite = current != null ? current.logoImage2 : null;
        if (bodyLabel != null) bodyLabel.text = current != null ? current.bodyText : "No letters to reply to.";
        if (signOffLabel != null) signOffLabel.text = current != null ? current.signOff : "";
        if (pageIndicator != null) pageIndicator.text = hasMail
        ? $"{currentLetterIndex + 1} / {currentLetterGroup.Count}"
        : "0 / 0";
    }

    /// <summary>
    /// Input handlers act only on the performed phase, so the started and canceled callbacks of the
    /// same press do nothing.
    /// </summary>
    public void OnPreviousLetter(InputAction.CallbackContext context)
    {
        if (!context.performed || !CanChooseStamp) return;
        EnsureStampSelection();
        stampSelection.Navigate(-1);
    }

    public void OnNextLetter(InputAction.CallbackContext context)
    {
        if (!context.performed || !CanChooseStamp) return;
        EnsureStampSelection();
        stampSelection.Navigate(1);
    }

    public void OnSelect(InputAction.CallbackContext context)
    {
        if (!context.performed || !CanChooseStamp) return;
        EnsureStampSelection();
        stampSelection.ConfirmSelected();
    }

    /// <summary>
    /// Proceeds only when the highlighted option matches the request (0 = accept, 1 = decline), and
    /// never while credits are showing or demo prerequisites are incomplete.
    /// </summary>
    public void ConfirmStamp(bool accepted)
    {
        if (!DemoRequiredActivities.RequireCompletion() ||
            (!accepted && AcceptOnly) ||
            DemoCredits.IsActive) return;
        if (!CanChooseStamp || stampSelection == null || stampSelection.Selected != (accepted ? 0 : 1)) return;
        // Stored in a field because the coroutine reads it after this method returns.
        acceptedReply = accepted;
        StartCoroutine(ApprovedLetter());
    }
    public Image Sticker1, Sticker2;
    public List<Sprite> StickerList;

    private bool isAnimating;
    private bool isOpen;
    private LetterStampSelection stampSelection;
    private bool acceptedReply;
    private TextMeshProUGUI replyMark;
    private CursorLockMode previousCursorLock;
    private bool previousCursorVisible;

    /// <summary>
    /// Re-checks the same gates because the coroutine is public and can be started directly. The
    /// timeline is stamp (1 s), reset CanStamp, 0.5 s, stickers, 1 s, send and drop, 0.5 s, record
    /// progress, reset, then credits.
    /// </summary>
    public IEnumerator ApprovedLetter()
    {
        if (!DemoRequiredActivities.RequireCompletion() ||
            !CanChooseStamp ||
            LetterTableAnim == null ||
            stampSelection == null ||
            stampSelection.Selected != (acceptedReply ? 0 : 1) ||
            (!acceptedReply && AcceptOnly)) yield break;
        // Sticker sprites are picked before the animation reveals them.
        AssignTwoRandomSprites();
        // Blocks CanChooseStamp so repeated presses cannot restart the sequence; only
        // LetterSwitchReset or CloseLetterTable sets it back to false.
        isAnimating = true;
        ShowReplyMark(acceptedReply);
        // CanStamp uses 1 for accepted, 2 for declined and 0 for idle.
        LetterTableAnim.SetInteger("CanStamp", acceptedReply ? 1 : 2);
        LetterTableAnim.SetBool("ApprovePopUp", true);

        // Press sound lands only while the player is still using this letter UI.
        CardenAnimationSfx.AtClip(LetterTableAnim, acceptedReply ? "DeclineStamp" : "AcceptStamp", 5f / 12f,
            CardenSfx.PlayLetterStampPress, () => this != null && isActiveAndEnabled && isAnimating);

        yield return new WaitForSeconds(1f);   // wait for it to finish
        LetterTableAnim.SetInteger("CanStamp", 0); // reset so it doesn’t loop
        yield return new WaitForSeconds(0.5f);
        LetterTableAnim.SetBool("CanSticker", true);
        yield return new WaitForSeconds(1f);
        LetterTableAnim.SetBool("CanSendLetter", true);
        CardenQueuedSfx.PlayExisting("LetterSeal", "Audio/UI/LetterStampPress");

        LetterTableAnim.SetBool("ApprovePopUp", false);
        LetterTableAnim.SetBool("DropMainLetter", true);
        yield return new WaitForSeconds(0.5f);
        // Progress, the save flag and the checkpoint are written only if the coroutine reaches
        // this point; a CloseLetterTable before then stops it with nothing recorded.
        GuidedIslandProgression.RecordLetterSent();
        CardenSave.SetInt("Demo.EndingLetterAccepted.v1", 1);
        CardenSave.RequestCheckpoint();
        // Waits for the reset sub-coroutine, then shows credits in the letter body's font, or null
        // when that label is missing.
        yield return StartCoroutine(ApprovedSequenceReset());
        DemoCredits.Show(bodyLabel != null ? bodyLabel.font : null);
    }
    /// <summary>
    /// After half a second, drops the letter only when mail exists and queues the slide sound at
    /// the clip's start, played only if the table is still open.
    /// </summary>
    public IEnumerator EnableLetterDrop()
    {
        yield return new WaitForSeconds(0.5f);
        if (LetterTableAnim != null)
        {
            bool useMail = HasMail && currentLetterGroup.Count > 0;
            LetterTableAnim.SetBool("DropMainLetter", useMail);
            if (useMail)
                CardenAnimationSfx.AtClip(LetterTableAnim, "MainLetterDrop", 0f,
                    () => CardenQueuedSfx.Play("LetterSlide"), () => this != null && isActiveAndEnabled && isOpen && HasMail);
        }
    }
    /// <summary>
    /// Hides the stickers while CanSticker turns off, restores them after 0.5 s, then clears the
    /// send and drop flags. LetterTableAnim must not be null here.
    /// </summary>
    public IEnumerator ApprovedSequenceReset()
    {
        // hide clutter
        if (Stickers != null)
        {
            Stickers.SetActive(false);
        }
        LetterTableAnim.SetBool("CanSticker", false);
        yield return new WaitForSeconds(0.5f);
        if (Stickers != null)
        {
            Stickers.SetActive(true);
        }
        LetterTableAnim.SetBool("CanSendLetter", false);
        LetterTableAnim.SetBool("DropMainLetter", false);
    }

    public IEnumerator LetterSwitchReset()
    {
        // Sets isAnimating so CanChooseStamp stays false for the one-second switch animation.
        isAnimating = true; // block input while swapping
        LetterTableAnim.SetBool("LetterSwitch", true);
        
        yield return new WaitForSeconds(1f);

        LetterTableAnim.SetBool("LetterSwitch", false);
        isAnimating = false;
    }

    // Generic shuffle
    void ShuffleList<T>(List<T> list)
    {
        // Fisher–Yates: Random.Range's int upper bound is exclusive, so i + 1 lets element i stay
        // put. Lists of zero or one item are left unchanged.
        for (int i = list.Count - 1; i > 0; i--)
        {
            int rand = Random.Range(0, i + 1);
            T temp = list[i];
            list[i] = list[rand];
            list[rand] = temp;
        }
    }

    void AssignTwoRandomSprites()
    {
        // Two distinct indices need at least two entries; otherwise it only warns and leaves the
        // stickers as they were.
        if (StickerList == null || StickerList.Count < 2 || Sticker1 == null || Sticker2 == null)
        {
            Debug.LogWarning("Not enough sprites to choose from.");
            return;
        }
        int index1 = Random.Range(0, StickerList.Count);
        int index2;

        // Redraws until the indices differ, which ends with probability 1 once Count ≥ 2; with two
        // sprites it takes two draws on average.
        do
        {
            index2 = Random.Range(0, StickerList.Count);
        }
        while (index2 == index1); // keep looping until index2 is different

        Sticker1.sprite = StickerList[index1];
        Sticker2.sprite = StickerList[index2];
    }
     /// <summary>
     /// References are resolved from the current colliding object before the gates are checked. The
     /// cursor state is saved before it is freed so CloseLetterTable can restore it.
     /// </summary>
     public void startLetterTable()
    {
        if (!DemoRequiredActivities.RequireCompletion()) return;
        EnsureStationReferences(ToolSystem.Instance != null ? ToolSystem.Instance.collidingObj : null);
        if (!IsAtLetterTable || isOpen || LetterTableAnim == null) return;
        previousCursorLock = Cursor.lockState;
        previousCursorVisible = Cursor.visible;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        isOpen = true;
        EnsureStampSelection();
        stampSelection.ResetSelection();
        LoadRandomLettersForLevel();
        DisplayCurrentLetter();
        // The letter is shown and dropped only when the ending letter exists.
        SetLetterVisible(HasMail && currentLetterGroup.Count > 0);
        LetterTableAnim.SetBool("LetterSlide", true);
        LetterTableAnim.SetBool("DropMainLetter", HasMail && currentLetterGroup.Count > 0);
        // These singletons are used without null checks, so they must exist whenever the table
        // opens.
        TestingHand.Instance.CloseUtilityHandFinal();
        HUDLogic.Instance.HideAllHUD();
        ActionMapManager.Instance.LetterMapActive();
        if (LetterTableHUD != null) LetterTableHUD.SetActive(true);
    }
    /// <summary>
    /// The selection reset and letter hiding always run. The rest runs only when open or animating,
    /// so a second call never restores the cursor from stale saved values.
    /// </summary>
    public void CloseLetterTable()
    {
        if (stampSelection != null)
            stampSelection.ResetSelection();
        SetLetterVisible(false);
        if (!isOpen && !isAnimating) return;
        Cursor.lockState = previousCursorLock;
        Cursor.visible = previousCursorVisible;
        isOpen = false;
        // Cancels a half-finished ApprovedLetter or LetterSwitchReset; the flags and animator
        // parameters they set are then cleared by hand.
        StopAllCoroutines();
        isAnimating = false;
        if (LetterTableAnim != null)
        {
            LetterTableAnim.SetInteger("CanStamp", 0);
            foreach (var parameter in new[] { "LetterSlide", "DropMainLetter", "ApprovePopUp", "CanSticker", "CanSendLetter", "LetterSwitch" })
                LetterTableAnim.SetBool(parameter, false);
        }
        if (Stickers != null) Stickers.SetActive(true);
        if (LetterTableHUD != null) LetterTableHUD.SetActive(false);
    }

    /// <summary>
    /// Disabling the component closes the table and hands the cursor back.
    /// </summary>
    void OnDisable() => CloseLetterTable();

    /// <summary>
    /// Hides the approval image and shows a text mark instead. The mark is created once under the
    /// approval slot and reused; its first creation copies bodyLabel's font, so bodyLabel must be
    /// set by then.
    /// </summary>
    void ShowReplyMark(bool accepted)
    {
        var approvalSlot = LetterTableAnim.transform.Find("Right Letter/Middle/Approval");
        if (approvalSlot == null) return;
        var response = approvalSlot.GetComponent<Image>();
        if (response != null) response.enabled = false;
        if (replyMark == null)
        {
            var markObject = new GameObject("Reply Decision", typeof(RectTransform), typeof(TextMeshProUGUI));
            markObject.transform.SetParent(approvalSlot, false);
            replyMark = markObject.GetComponent<TextMeshProUGUI>();
            replyMark.font = bodyLabel.font;
            replyMark.alignment = TextAlignmentOptions.Center;
            replyMark.fontSize = 42f;
            replyMark.enableAutoSizing = true;
            replyMark.fontSizeMin = 16f;
            replyMark.fontSizeMax = 42f;
            replyMark.raycastTarget = false;
            // Anchors from 0 to 1 with zero offsets stretch the mark over the whole slot, and
            // auto-sizing fits the text between 16 and 42 points.
            replyMark.rectTransform.anchorMin = Vector2.zero;
            replyMark.rectTransform.anchorMax = Vector2.one;
            replyMark.rectTransform.offsetMin = replyMark.rectTransform.offsetMax = Vector2.zero;
        }
        replyMark.text = accepted ? "ACCEPTED" : "DECLINED";
        replyMark.gameObject.SetActive(true);
        replyMark.color = accepted ? new Color(0.12f, 0.32f, 0.2f) : new Color(0.5f, 0.14f, 0.12f);
    }
}
