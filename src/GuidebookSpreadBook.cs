/*
 * Shows a guidebook made of spreads, each a section with a root object and a left and right page,
 * and animates both page turns between spreads and the opening and closing of the front cover.
 * Show either switches spreads at once or starts the Flip coroutine; an animated request made
 * during a turn or during the cover opening is parked in one queued slot and replayed when that
 * motion ends. BeginOpeningAt reads the open pose from the last frame of the "FieldBookOpen" clip
 * and then lets LateUpdate drive the cover angle, clip sampling and presentation scale from
 * unscaled time. BeginClosing runs the same motion backwards, ending in HideClosed, which scales
 * the book to zero.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public sealed class GuidebookSpreadBook : MonoBehaviour
{
    public const float CoverMotionDuration = 0.5f;

    [Serializable]
    public sealed class Spread
    {
        public GuidebookSection section;
        public GameObject root;
        public Transform left;
        public Transform right;
    }

    /// <summary>
    /// Array order sets turn direction: a destination with a higher index than the current spread
    /// turns forward.
    /// </summary>
    public Spread[] spreads = Array.Empty<Spread>();
    public Transform controlsHost;
    public GameObject contentsCover;
    public Transform firstPageArtwork;
    public float flipDuration = .5f;
    /// <summary>
    /// Handle of the running Flip coroutine, null when no turn is in progress.
    /// </summary>
    Coroutine turn;
    /// <summary>
    /// Holds only the latest deferred request; a newer animated Show overwrites it.
    /// </summary>
    GuidebookSection? queuedSection;
    bool initialized;
    Animator coverAnimator;
    AnimationClip openingClip;
    Transform coverPivot;
    bool openingCover;
    /// <summary>
    /// Start time, angle and scale of the current cover motion, so closing begins from wherever the
    /// cover is rather than from fully open.
    /// </summary>
    float coverMotionStarted, coverMotionFromAngle, coverMotionFromScale;
    float coverAngle;
    Vector3 coverRestScale;
    Transform coverPage;
    Vector3 coverPageRestScale;
    /// <summary>
    /// Filled the first time a page transform is seen and never overwritten afterwards; every reset
    /// returns pages to these values.
    /// </summary>
    readonly Dictionary<Transform, Vector3> restPositions = new();
    readonly Dictionary<Transform, Quaternion> restRotations = new();
    /// <summary>
    /// Per-turn snapshots read by PosePage and put back and cleared by RestoreTurnGeometry.
    /// </summary>
    readonly Dictionary<Transform, Vector3> turnScales = new();
    readonly Dictionary<Transform, Vector3> turnPositions = new();
    readonly Dictionary<Transform, Vector3> underneathPositions = new();
    /// <summary>
    /// Whole-book pose taken from the final frame of the opening clip and reapplied in LateUpdate
    /// while presenting.
    /// </summary>
    Vector3 openPosition;
    Quaternion openRotation;
    Vector3 openScale;
    bool hasOpenPose;
    bool presenting;

    /// <summary>
    /// Uses the opening clip length when one was found, else flipDuration, never below 0.1 s; with
    /// no clip and flipDuration 0.05 it gives 0.1.
    /// </summary>
    public float CoverDuration => Mathf.Max(.1f, openingClip ? openingClip.length : flipDuration);
    public GuidebookSection Current { get; private set; }
    public bool IsTurning { get; private set; }
    public bool IsClosing { get; private set; }
    public bool IsOpening => openingCover;
    /// <summary>
    /// Runs from 0 to 1: it rises over the first 28% of opening and falls over the last 28% of
    /// closing.
    /// </summary>
    public float PresentationScale { get; private set; }
    /// <summary>
    /// Counts only turns whose Flip loop ran to the end; turns stopped by CancelTurn are not
    /// counted.
    /// </summary>
    public int CompletedTurns { get; private set; }

    /// <summary>
    /// Rest positions must be cached before ResetToContents, because ActivateOnly reads
    /// restRotations for every non-null page.
    /// </summary>
    void Awake()
    {
        coverAnimator = GetComponent<Animator>();
        coverPivot = transform.Find("Covers/Front Cover (Pivot)");
        if (coverPivot != null) coverRestScale = coverPivot.localScale;
        CacheRestPositions();
        ResetToContents();
        HideClosed();
    }

    void CacheRestPositions()
    {
        // A transform shared by two spreads is cached once; later calls only add transforms not
        // yet seen.
        foreach (var item in spreads)
        foreach (var t in new[] { item.left, item.right })
            if (t != null && !restPositions.ContainsKey(t))
            {
                restPositions.Add(t, t.localPosition);
                restRotations.Add(t, t.localRotation);
            }
    }

    /// <summary>
    /// Returns the first spread for the section, or null when none matches.
    /// </summary>
    public Spread Find(GuidebookSection section) => Array.Find(spreads, item => item.section == section);

    public void Show(GuidebookSection section, bool animate = true)
    {
        CacheRestPositions();
        var destination = Find(section);
        if (destination?.root == null) return;
        // Animated requests during opening or a turn are deferred; non-animated ones fall through
        // and CancelTurn also drops anything queued.
        if (openingCover && animate) { queuedSection = section; return; }
        if (IsTurning && animate) { queuedSection = section; return; }
        if (initialized && Current == section && !IsTurning) return;
        // Null when Current has no spread, which forces an instant switch below.
        var previous = Find(Current);
        CancelTurn();
        initialized = true;
        GetComponent<FieldGuideNav>()?.PrepareSection(section);
        // Coroutines cannot start on an inactive component, so an inactive book always switches
        // instantly.
        if (!animate || flipDuration <= 0 || previous == null || previous == destination || !isActiveAndEnabled)
        { Current = section; ActivateOnly(destination); return; }
        turn = StartCoroutine(Flip(previous, destination));
    }

    /// <summary>
    /// A forward turn lifts the previous spread's right page and lands the destination's left page;
    /// backward uses the opposite pages.
    /// </summary>
    IEnumerator Flip(Spread previous, Spread destination)
    {
        CardenUiSfx.PageTurn();
        IsTurning = true;
        // From index 1 to index 3 this is forward, so direction is +1 and the leaf swings toward
        // positive angles.
        var forward = Array.IndexOf(spreads, destination) > Array.IndexOf(spreads, previous);
        var outgoing = forward ? previous.right : previous.left;
        var incoming = forward ? destination.left : destination.right;
        var direction = forward ? 1f : -1f;
        ActivateOnly(previous);
        if (contentsCover != null) contentsCover.SetActive(previous.section == GuidebookSection.Contents || destination.section == GuidebookSection.Contents);
        destination.root.SetActive(true);
        // The incoming page stays hidden until the turn passes its midpoint; the destination's
        // other page is visible from the start, under the turning leaf.
        incoming.gameObject.SetActive(false);
        var closedSide = forward ? destination.right : destination.left;
        closedSide.gameObject.SetActive(true);
        turnScales[outgoing] = outgoing.localScale;
        turnScales[incoming] = incoming.localScale;
        turnPositions[outgoing] = outgoing.localPosition;
        turnPositions[incoming] = incoming.localPosition;
        // Both pages lying beneath the turning leaf have their children pushed back so the leaf
        // stays in front of them.
        RecessSurfaces(closedSide);
        RecessSurfaces(forward ? previous.left : previous.right);
        var duration = Mathf.Max(.1f, flipDuration);
        // Unscaled time keeps turns running while the game is paused.
        for (var elapsed = 0f; elapsed < duration; elapsed += Time.unscaledDeltaTime)
        {
            var phase = TurnPhase(Mathf.Clamp01(elapsed / duration));
            // The outgoing page rotates from 0 to 90 degrees in the first half; in the second half
            // the incoming page goes from -90 to 0, so at phase 0.75 it sits at -45 times
            // direction.
            if (phase < .5f)
            {
                PosePage(outgoing, direction * 180f * phase);
            }
            else
            {
                PlaceFirstPageArtwork(destination.section == GuidebookSection.Contents);
                outgoing.gameObject.SetActive(false);
                incoming.gameObject.SetActive(true);
                PosePage(incoming, direction * 180f * (phase - 1f));
            }
            yield return null;
        }
        // Geometry is restored before ActivateOnly so the final spread shows at its snapshot
        // positions.
        RestoreTurnGeometry();
        Current = destination.section;
        ActivateOnly(destination);
        IsTurning = false;
        turn = null;
        CompletedTurns++;
        var queued = queuedSection;
        queuedSection = null;
        // turn is already null, so the replayed Show's CancelTurn stops nothing and a new Flip can
        // start from inside this one.
        if (queued != null && queued != Current) Show(queued.Value);
    }

    /// <summary>
    /// Resets every page to its rest rotation and makes it active, then enables only the selected
    /// root; a null selection hides every root.
    /// </summary>
    void ActivateOnly(Spread selected)
    {
        PlaceFirstPageArtwork(selected != null && selected.section == GuidebookSection.Contents);
        if (contentsCover != null) contentsCover.SetActive(selected != null && selected.section == GuidebookSection.Contents);
        foreach (var item in spreads)
        {
            if (item.left != null) item.left.localRotation = restRotations[item.left];
            if (item.right != null) item.right.localRotation = restRotations[item.right];
            if (item.left != null) item.left.gameObject.SetActive(true);
            if (item.right != null) item.right.gameObject.SetActive(true);
            if (item.root != null) item.root.SetActive(item == selected);
        }
    }

    void PlaceFirstPageArtwork(bool opening)
    {
        if (firstPageArtwork == null) return;
        // The shared artwork sits on the Contents right page when opening and on the CardVault right
        // page otherwise; it is reparented only when it is not already there.
        var destination = Find(opening ? GuidebookSection.Contents : GuidebookSection.CardVault);
        // Passing false keeps the artwork's local pose when it moves to the new page.
        if (destination != null && firstPageArtwork.parent != destination.right) firstPageArtwork.SetParent(destination.right, false);
    }

    /// <summary>
    /// Stops a turn midway without updating Current, so the book still counts as being on the
    /// previous section.
    /// </summary>
    void CancelTurn()
    {
        if (turn != null) StopCoroutine(turn);
        RestoreTurnGeometry();
        turn = null;
        IsTurning = false;
        queuedSection = null;
    }

    void RecessSurfaces(Transform side)
    {
        // Keep recessed surfaces inside the turning leaf. Leaving them at rest
        // exposes the opposite page's black backing during the second half.
        foreach (Transform child in side)
        {
            underneathPositions[child] = child.localPosition;
            // Moves each child 0.008 local units back along z; the old position is kept in
            // underneathPositions.
            child.localPosition -= Vector3.forward * .008f;
        }
    }

    /// <summary>
    /// Positions and rotations go back first, then scales, then recessed children, and all three
    /// maps are emptied for the next turn.
    /// </summary>
    void RestoreTurnGeometry()
    {
        foreach (var item in turnPositions)
        {
            if (item.Key == null) continue;
            item.Key.localPosition = item.Value;
            item.Key.localRotation = restRotations[item.Key];
        }
        foreach (var item in turnScales) if (item.Key != null) item.Key.localScale = item.Value;
        foreach (var item in underneathPositions) if (item.Key != null) item.Key.localPosition = item.Value;
        turnScales.Clear();
        turnPositions.Clear();
        underneathPositions.Clear();
    }

    /// <summary>
    /// Rotates the leaf around the cover pivot, expressed in the leaf's parent space, or around the
    /// page's rest position when there is no pivot, starting from the snapshot taken at turn start.
    /// </summary>
    void PosePage(Transform leaf, float angle)
    {
        var hinge = coverPivot != null ? leaf.parent.InverseTransformPoint(coverPivot.position) : restPositions[leaf];
        var axis = coverPivot != null ? leaf.parent.InverseTransformDirection(coverPivot.parent.up) : Vector3.up;
        var rotation = Quaternion.AngleAxis(angle, axis);
        leaf.localRotation = rotation * restRotations[leaf];
        var offset = turnPositions[leaf] - hinge;
        // A leaf whose snapshot position sits on the hinge (squared distance under 1e-10) is only
        // rotated in place.
        leaf.localPosition = offset.sqrMagnitude < 1e-10f ? turnPositions[leaf] : hinge + rotation * offset;
        // Keep the art flat like a paper sheet: no billowing or bulging pages.
        leaf.localScale = turnScales[leaf];
    }

    public void ResetToContents()
    {
        RestoreCoverPage();
        // Clears both cover motions so LateUpdate stops driving the cover.
        IsClosing = openingCover = false;
        CancelTurn();
        Current = GuidebookSection.Contents;
        initialized = true;
        ActivateOnly(Find(Current));
    }

    public void BeginOpening() => BeginOpeningAt(GuidebookSection.Contents);

    public void BeginOpeningAt(GuidebookSection section)
    {
        CacheRestPositions();
        // Resets to Contents first, then switches Current to the requested section only when it
        // has a spread.
        transform.parent.GetComponent<FieldGuideAspectFit>()?.PrepareForOpening();
        ResetToContents();
        if (Find(section) != null) Current = section;
        // Clear normal/closed pivot squash only now that there is a matching
        // opening pose to replace it. Clearing this earlier makes the cover
        // briefly render at one unscaled footprint before the exact opening
        // frame arrives, which is what reads as the jump at open time.
        if (coverPivot != null) coverPivot.localScale = coverRestScale;
        GetComponent<FieldGuideNav>()?.PrepareSection(Current);
        if (coverAnimator != null && coverAnimator.runtimeAnimatorController != null)
        {
            // Takes the first controller clip named "FieldBookOpen".
            foreach (var clip in coverAnimator.runtimeAnimatorController.animationClips)
                if (clip.name == "FieldBookOpen")
                {
                    openingClip = clip;
                    // Sampling the last frame puts the book in its open pose so it can be
                    // recorded; the clip is sampled again at frame 0 below to start closed.
                    clip.SampleAnimation(gameObject, clip.length);
                    openPosition = transform.localPosition;
                    openRotation = transform.localRotation;
                    openScale = transform.localScale;
                    hasOpenPose = true;
                    transform.parent.GetComponent<FieldGuideAspectFit>()?.CaptureOpenFrame();
                    break;
                }
        }
        // Roots stay hidden and the Animator off, so only manual clip sampling moves the book
        // during opening.
        openingCover = presenting = true;
        PresentationScale = 0f;
        foreach (var item in spreads) if (item.root != null) item.root.SetActive(false);
        if (coverAnimator != null) coverAnimator.enabled = false;
        coverMotionStarted = Time.unscaledTime;
        // Opening always starts from a shut cover at 0 degrees.
        coverMotionFromAngle = coverAngle = 0f;
        if (coverPivot != null) coverPivot.localRotation = Quaternion.identity;
        if (openingClip != null) openingClip.SampleAnimation(gameObject, 0f);
    }

    /// <summary>
    /// Captures the current angle and scale, so closing during an opening reverses from the reached
    /// pose.
    /// </summary>
    public void BeginClosing()
    {
        CancelTurn();
        ActivateOnly(Find(Current)); // finish the current page before closing
        openingCover = false;
        IsClosing = true;
        coverMotionStarted = Time.unscaledTime;
        coverMotionFromAngle = coverAngle;
        coverMotionFromScale = PresentationScale;
    }

    void LateUpdate()
    {
        // After opening completes, the captured pose is forced every frame while presenting.
        if (hasOpenPose && presenting && !openingCover)
        {
            transform.localPosition = openPosition;
            transform.localRotation = openRotation;
            transform.localScale = openScale;
        }
        if (!openingCover && !IsClosing) return;
        // t is 0 to 1 over CoverDuration.
        var t = Mathf.Clamp01((Time.unscaledTime - coverMotionStarted)/CoverDuration);
        if (openingCover && openingClip) openingClip.SampleAnimation(gameObject, t * openingClip.length);
        // Opening swings the cover between t 0.28 and 1 and closing between 0 and 0.72; opening at
        // t 0.64 gives 0.5, so the cover is at 90 degrees.
        var phase = TurnPhase(IsClosing ? t / .72f : (t - .28f)/.72f);
        // Closing shrinks only after t 0.72, once the cover has shut, starting from the scale held
        // when closing began.
        PresentationScale = IsClosing ? Mathf.Lerp(coverMotionFromScale, 0f, TurnPhase((t - .72f) / .28f)) : TurnPhase(t / .28f);
        coverAngle = Mathf.Lerp(coverMotionFromAngle, IsClosing ? 0f : 180f, phase);
        if (coverPivot != null) PoseLeaf(coverPivot, coverRestScale, coverAngle, phase);
        PoseCoverPage(Find(Current)?.left);
        // The current spread appears once the cover passes 90 degrees.
        var shown = coverAngle >= 90f;
        foreach (var item in spreads) if (item.root != null) item.root.SetActive(shown && item.section == Current);
        if (openingCover && t >= 1f)
        {
            openingCover = false;
            RestoreCoverPage();
            ActivateOnly(Find(Current));
            // A request deferred during opening is replayed once the opened spread is active.
            var queued = queuedSection; queuedSection = null; if (queued != null && queued != Current) Show(queued.Value);
        }
        else if (IsClosing && t >= 1f)
        {
            IsClosing = false;
            HideClosed();
        }
    }

    // Fifth-order smoothstep: zero velocity and zero acceleration at both ends.
    static float TurnPhase(float t)
    { t = Mathf.Clamp01(t); return t * t * t * (t * (t * 6f - 15f) + 10f); }

    /// <summary>
    /// Moves the current spread's left page with the cover, around the same hinge and with the same
    /// width squash.
    /// </summary>
    void PoseCoverPage(Transform page)
    {
        if (page == null || coverPivot == null || !restPositions.ContainsKey(page)) return;
        if (coverPage != page)
        {
            RestoreCoverPage();
            coverPage = page; coverPageRestScale = page.localScale;
        }
        var hinge = page.parent.InverseTransformPoint(coverPivot.position);
        var axis = page.parent.InverseTransformDirection(coverPivot.parent.up);
        // The cover pivot is opposite the page in its canted opening pose; remove
        // that inherited 180 degrees before adding the page's own turn.
        var rotation = Quaternion.AngleAxis(coverAngle - 180f, axis);
        // Ratio of the pivot's current scale to its rest scale per axis; a zero rest component
        // yields 1.
        var scale = new Vector3(coverRestScale.x != 0f ? coverPivot.localScale.x / coverRestScale.x : 1f,
            coverRestScale.y != 0f ? coverPivot.localScale.y / coverRestScale.y : 1f, 1f);
        page.localPosition = hinge + rotation * Vector3.Scale(restPositions[page] - hinge, scale);
        page.localRotation = rotation * restRotations[page];
        page.localScale = Vector3.Scale(coverPageRestScale, scale);
    }

    void RestoreCoverPage()
    {
        if (coverPage == null) return;
        coverPage.localPosition = restPositions[coverPage];
        coverPage.localRotation = restRotations[coverPage];
        coverPage.localScale = coverPageRestScale;
        coverPage = null;
    }

    /// <summary>
    /// Narrows the leaf by 1 - 0.35·sin²(π·phase): width 0.65 at phase 0.5 and 1 at both ends.
    /// Then, if any of the eight mesh bound corners lies over 0.45 from viewport centre vertically,
    /// y is scaled down by the ratio, twice at most; a reach of 0.5 gives a factor of 0.9.
    /// </summary>
    static void PoseLeaf(Transform leaf, Vector3 restScale, float angle, float phase)
    {
        var radial = Mathf.Sin(Mathf.PI * phase);
        float width;
        {
            width = 1f-.35f*radial*radial;
        }
        leaf.localRotation = Quaternion.AngleAxis(angle, Vector3.up);
        leaf.localScale = Vector3.Scale(restScale, new Vector3(width, 1f, 1f));
        // Preserve the mitred width and only bring this animated leaf back
        // into the enforced screen height.
        var camera = Camera.main;
        var renderer = leaf.GetComponentInChildren<MeshRenderer>();
        if (camera == null || renderer == null) return;
        for (var pass = 0; pass < 2; pass++)
        {
            var heightUse = 0f; var b = renderer.localBounds;
            for (var i = 0; i < 8; i++)
            {
                var local = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                var viewport = camera.WorldToViewportPoint(renderer.transform.TransformPoint(local));
                heightUse = Mathf.Max(heightUse, Mathf.Abs(viewport.y - .5f));
            }
            if (heightUse <= .45f) break;
            var scale = leaf.localScale; scale.y *= .45f / heightUse; leaf.localScale = scale;
        }
    }

    /// <summary>
    /// Zero scale hides the whole book while keeping the object active.
    /// </summary>
    void HideClosed()
    {
        RestoreCoverPage();
        presenting = false; PresentationScale = 0f;
        transform.localScale = Vector3.zero;
        if (coverAnimator != null) coverAnimator.enabled = false;
        if (coverPivot != null)
        {
            coverPivot.localRotation = Quaternion.identity;
            coverPivot.localScale = coverRestScale;
        }
        foreach (var item in spreads) if (item.root != null) item.root.SetActive(false);
    }

    /// <summary>
    /// The next enable starts from Contents with the book hidden.
    /// </summary>
    void OnDisable()
    {
        ResetToContents();
        HideClosed();
    }
}
