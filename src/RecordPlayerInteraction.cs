/*
 * Drives a record player: it changes the playing record with an animated tonearm and a disc flip,
 * spins the disc while it plays, and keeps spare table records stacked and labelled. Awake caches
 * the rest poses and the disc's spindle point, stacks the table records, disables the authored
 * animator and may reparent the player onto a nearby table. TryNextRecord picks the next non-null
 * song, reserves the soundManager record slot and runs ChangeRecord. That sequence lifts and parks
 * the arm, pops and flips the disc while swapping labels halfway, drops it, and returns the arm
 * before playback starts. IsChanging guards against overlapping changes and hides the aim ring.
 * Every animation loop freezes while the game, the audio or the time scale is paused.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Owns the persistent record player's playback state and visual-only changeover.
/// </summary>
public sealed class RecordPlayerInteraction : MonoBehaviour
{
    public Transform record;
    public Animator authoredAnimator;
    public SpriteRenderer recordLabel;
    /// <summary>
    /// Each label's parent is expected to hold that spare disc's MeshRenderer; the parent is
    /// stacked, relabelled and forced visible.
    /// </summary>
    public SpriteRenderer[] tableRecordLabels;
    /// <summary>
    /// The playing disc shows labels[(index + 1) % count] and table disc i shows the labels that
    /// follow it, wrapping around.
    /// </summary>
    public Sprite[] labels;
    public AudioClip[] songs;
    public Transform tonearm;
    /// <summary>
    /// Hinge and needle points are in the tonearm's local space.
    /// </summary>
    public Vector3 tonearmHinge;
    public Vector3 tonearmNeedle;
    [Min(0.05f)] public float needleLiftSeconds = 0.2f;
    [Min(0.05f)] public float armSwingSeconds = 0.3f;
    [Range(1f, 25f)] public float needleLiftDegrees = 10f;
    /// <summary>
    /// Its sign is chosen in Awake so the parked arm swings away from the disc.
    /// </summary>
    [Range(30f, 100f)] public float armParkDegrees = 65f;
    public Material interactionRingMaterial;
    [Min(0.1f)] public float swapSeconds = 0.9f;
    [Min(0f)] public float liftHeight = 0.35f;
    /// <summary>
    /// -1 means nothing chosen yet, so the first TryNextRecord starts at song 0.
    /// </summary>
    public int CurrentRecordIndex { get; private set; } = -1;
    private Vector3 armRestPosition, hingeInParent, needleInParent;
    private Quaternion armRestRotation;
    private float armLift, armSwing, parkedAngle;
    private MeshRenderer ringRenderer;
    private Mesh ringMesh;
    /// <summary>
    /// recordCentreLocal is the spindle point in record space and recordCentreInParent is the same
    /// point in the parent's space; SetRecordPose uses both to keep rotations centred on the disc.
    /// </summary>
    private Vector3 restPosition, restScale, recordCentreLocal, recordCentreInParent;
    private Quaternion restRotation;
    private bool animatorWasEnabled;

    public bool IsAimIndicatorVisible => ringRenderer != null && ringRenderer.enabled;

    public bool IsChanging { get; private set; }
    public bool IsPlaying => soundManager.Instance != null && soundManager.Instance.RecordOwner == (MonoBehaviour)this
        && soundManager.Instance.RecordClip != null;

    private void Awake()
    {
        if (record == null) return;
        SeparateTableRecords();
        restPosition = record.localPosition;
        restRotation = record.localRotation;
        restScale = record.localScale;
        if (labels != null && labels.Length > 0)
        {
            // IndexOf gives -1 when the sprite is not in labels, and Max clamps that to 0.
            int playingLabel = recordLabel != null ? System.Array.IndexOf(labels, recordLabel.sprite) : 0;
            RefreshTableRecordArtwork(Mathf.Max(0, playingLabel));
        }
        var visualRenderer = record.GetComponentInChildren<MeshRenderer>();
        var visualCentre = visualRenderer != null ? visualRenderer.bounds.center : record.position;
        recordCentreLocal = record.InverseTransformPoint(visualCentre);
        // This parent-space centre is what SetRecordPose returns the disc to at every height.
        recordCentreInParent = record.parent.InverseTransformPoint(visualCentre);
        var vinylMesh = visualRenderer != null ? visualRenderer.GetComponent<MeshFilter>() : null;
        if (vinylMesh != null && vinylMesh.sharedMesh != null)
        {
            var meshBounds = vinylMesh.sharedMesh.bounds.extents;
            // The largest world-space extent is used as the disc radius, so a disc flipping about
            // a horizontal axis clears the deck. Example: a radius of 0.15 keeps 0.35, while 0.4
            // raises liftHeight to 0.46.
            float radius = Mathf.Max(
                vinylMesh.transform.TransformVector(Vector3.right * meshBounds.x).magnitude,
                vinylMesh.transform.TransformVector(Vector3.up * meshBounds.y).magnitude,
                vinylMesh.transform.TransformVector(Vector3.forward * meshBounds.z).magnitude);
            liftHeight = Mathf.Max(liftHeight, radius + 0.06f);
        }
        if (tonearm != null)
        {
            armRestPosition = tonearm.localPosition;
            armRestRotation = tonearm.localRotation;
            // Hinge and needle are stored in parent space so poses stay correct if the player
            // moves.
            hingeInParent = tonearm.parent.InverseTransformPoint(tonearm.TransformPoint(tonearmHinge));
            needleInParent = tonearm.parent.InverseTransformPoint(tonearm.TransformPoint(tonearmNeedle));
            var parkHinge = tonearm.parent.TransformPoint(hingeInParent);
            var needleDirection = Vector3.ProjectOnPlane(tonearm.TransformPoint(tonearmNeedle) - parkHinge, Vector3.up);
            var parkTip = parkHinge + Quaternion.AngleAxis(armParkDegrees, Vector3.up) * needleDirection;
            var otherTip = parkHinge + Quaternion.AngleAxis(-armParkDegrees, Vector3.up) * needleDirection;
            // Picks the swing direction whose rotated needle tip lands farther from the record's
            // position.
            parkedAngle = (parkTip - record.position).sqrMagnitude > (otherTip - record.position).sqrMagnitude
                ? armParkDegrees : -armParkDegrees;
        }
        if (authoredAnimator != null)
        {
            animatorWasEnabled = authoredAnimator.enabled;
            // Disabled so the animator cannot overwrite the scripted transforms; OnDestroy
            // restores the saved state.
            authoredAnimator.enabled = false;
        }
        BindAuthoredTable();
    }

    private void BindAuthoredTable()
    {
        // Players already under a storage surface keep their parent.
        if (GetComponentInParent<CardStorageSurface>() != null) return;
        Transform roomRoot = null;
        for (var candidate = transform.parent; candidate != null; candidate = candidate.parent)
            if (candidate.name == "HQ-003") { roomRoot = candidate; break; }
        if (roomRoot == null) return;
        CardStorageSurface closest = null;
        float closestDistance = float.PositiveInfinity;
        foreach (var surface in roomRoot.GetComponentsInChildren<CardStorageSurface>(true))
        {
            // Candidates must be disabled, named "Table 1" and have support geometry; the closest
            // tabletop centre wins by squared distance.
            if (surface.enabled || surface.name != "Table 1" || !surface.HasSupportGeometry) continue;
            float distance = (surface.TabletopCenter - record.position).sqrMagnitude;
            if (distance < closestDistance) { closest = surface; closestDistance = distance; }
        }
        if (closest == null) return;
        // The world pose is kept, and the spare discs are restacked against the new parent.
        transform.SetParent(closest.transform, true);
        SeparateTableRecords();
    }

    private void SeparateTableRecords()
    {
        if (tableRecordLabels == null) return;
        var vinyl = new System.Collections.Generic.List<MeshRenderer>();
        foreach (var label in tableRecordLabels)
        {
            var mesh = label != null && label.transform.parent != null
                ? label.transform.parent.GetComponent<MeshRenderer>() : null;
            // Distinct vinyl renderers only, so a disc shared by two labels moves once.
            if (mesh != null && !vinyl.Contains(mesh)) vinyl.Add(mesh);
        }
        // Sorted by height, bottom first, so the stacking keeps their existing order.
        vinyl.Sort((a, b) => RecordWorldBounds(a).center.y.CompareTo(RecordWorldBounds(b).center.y));
        var anchorMesh = transform.parent != null ? transform.parent.GetComponent<MeshRenderer>() : null;
        var surface = transform.parent != null ? transform.parent.GetComponent<CardStorageSurface>() : null;
        const float restingGap = 0.014f;
        // The base is the tabletop, or the top of the parent's mesh, minus restingGap; with
        // neither, NegativeInfinity leaves the first disc where it is.
        float top = surface != null && surface.HasSupportGeometry ? surface.TabletopCenter.y - restingGap
            : anchorMesh != null ? RecordWorldBounds(anchorMesh).max.y - restingGap : float.NegativeInfinity;
        foreach (var mesh in vinyl)
        {
            var bounds = RecordWorldBounds(mesh);
            // Each disc's bottom is set 0.015 above the running top. Example: a tabletop at 1.0
            // gives top 0.986, so the first disc's bottom goes to 1.001; if it is 0.01 thick the
            // next bottom goes to 1.026.
            float raise = float.IsNegativeInfinity(top) ? 0f : (top + 0.015f) - bounds.min.y;
            mesh.transform.position += Vector3.up * raise;
            top = bounds.max.y + raise;
        }
    }

    private static Bounds RecordWorldBounds(MeshRenderer renderer)
    {
        // The world box is built by transforming all eight corners of the mesh's local bounds;
        // without a mesh, renderer.bounds is used.
        var mesh = renderer.TryGetComponent(out MeshFilter filter) ? filter.sharedMesh : null;
        if (mesh == null) return renderer.bounds;
        var local = mesh.bounds;
        var world = new Bounds(renderer.transform.TransformPoint(local.center), Vector3.zero);
        for (int i = 0; i < 8; i++)
        {
            // Bits 0, 1 and 2 of i choose the sign on x, y and z; for example i = 5 gives +x, -y,
            // +z.
            var corner = local.center + Vector3.Scale(local.extents,
                new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            world.Encapsulate(renderer.transform.TransformPoint(corner));
        }
        return world;
    }

    private void Update()
    {
        // Spins at 65 degrees per second about the spindle, only while this object owns the
        // playing clip and nothing is changing or paused.
        if (!IsChanging && IsPlaying && !CardenPauseMenu.IsPaused && !AudioListener.pause && Time.timeScale > 0f)
            record.RotateAround(record.TransformPoint(recordCentreLocal), Vector3.up, 65f * Time.deltaTime);
    }

    private void OnEnable()
    {
        if (labels == null || labels.Length == 0) return;
        int playingLabel = recordLabel != null ? System.Array.IndexOf(labels, recordLabel.sprite) : 0;
        RefreshTableRecordArtwork(Mathf.Max(0, playingLabel));
    }
    private void LateUpdate()
    {
        // Every frame, table discs are forced visible, except while the home editor is open.
        RestoreTableRecordVisibility();
        RefreshAimIndicator();
    }

    private void RestoreTableRecordVisibility()
    {
        if (HomeEditorManager.Instance?.isEditorOpen == true || tableRecordLabels == null) return;
        foreach (var label in tableRecordLabels)
        {
            if (label == null || label.transform.parent == null) continue;
            var mesh = label.transform.parent.GetComponent<MeshRenderer>();
            if (!label.transform.parent.gameObject.activeSelf) label.transform.parent.gameObject.SetActive(true);
            if (!label.gameObject.activeSelf) label.gameObject.SetActive(true);
            label.enabled = true;
            label.forceRenderingOff = false;
            if (mesh != null) { mesh.enabled = true; mesh.forceRenderingOff = false; }
        }
    }

    public void RefreshAimIndicator()
    {
        var ray = RaycastShowAlert.Instance;
        // Aimed only when this object is the raycast's last hit and no change, pause, zero time
        // scale or active dialogue is in effect.
        bool aimed = isActiveAndEnabled && !IsChanging && !CardenPauseMenu.IsPaused && Time.timeScale > 0f
            && ray != null && ray.allowRaycast && ray.lastHitObject == gameObject
            && (DialogueManager.Instance == null || !DialogueManager.Instance.IsDialogueActive);
        // The ring mesh is built once, on the first aim, and only toggled afterwards.
        if (aimed && ringRenderer == null) CreateAimIndicator();
        if (ringRenderer != null) ringRenderer.enabled = aimed;
    }

    /// Rounded dash ticks around the record.
    private void CreateAimIndicator()
    {
        if (record == null || interactionRingMaterial == null) return;
        var visualRenderer = record.GetComponentInChildren<MeshRenderer>();
        if (visualRenderer == null) return;
        var visualBounds = visualRenderer.bounds;
        var centre = visualBounds.center;
        // The ring sits 0.018 above the top of the disc bounds.
        centre.y = visualBounds.max.y + 0.018f;
        float ringRadius = Mathf.Max(visualBounds.extents.x, visualBounds.extents.z);
        var meshFilter = visualRenderer.GetComponent<MeshFilter>();
        if (meshFilter != null && meshFilter.sharedMesh != null)
        {
            var e = meshFilter.sharedMesh.bounds.extents;
            // The radius comes from the mesh extents projected flat, since the ring lies
            // horizontally.
            ringRadius = Mathf.Max(
                Vector3.ProjectOnPlane(meshFilter.transform.TransformVector(Vector3.right * e.x), Vector3.up).magnitude,
                Vector3.ProjectOnPlane(meshFilter.transform.TransformVector(Vector3.up * e.y), Vector3.up).magnitude,
                Vector3.ProjectOnPlane(meshFilter.transform.TransformVector(Vector3.forward * e.z), Vector3.up).magnitude);
        }
        ringRadius += 0.035f;
        const int slots = 24;
        // Example: ringRadius 0.2 gives 0.0036, clamped to 0.006; a radius of 0.5 gives 0.009.
        float thickness = Mathf.Clamp(ringRadius * 0.018f, 0.006f, 0.012f), gap = 0.14660767f;
        var vertices = new System.Collections.Generic.List<Vector3>();
        var triangles = new System.Collections.Generic.List<int>();
        for (int i = 0; i < slots; i++)
        {
            // The 24 slots are spaced 15 degrees apart, and each dash runs from angle to next
            // along the circle; outer and inner are its two end points.
            float angle = i * Mathf.PI * 2f / slots, next = angle + gap;
            var outer = centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ringRadius;
            var inner = centre + new Vector3(Mathf.Cos(next), 0f, Mathf.Sin(next)) * ringRadius;
            var radial = (inner - outer).normalized;
            var width = Vector3.Cross(Vector3.up, radial);
            int start = vertices.Count;
            // Each dash has a centre vertex plus two 7-point half circles around its ends, giving
            // a 14-vertex capsule outline filled as a fan.
            vertices.Add(transform.InverseTransformPoint((outer + inner) * 0.5f));
            for (int side = 0; side < 2; side++)
                for (int step = 0; step <= 6; step++)
                {
                    // a sweeps -90 to +90 degrees in six steps for each rounded cap.
                    float a = -Mathf.PI * 0.5f + Mathf.PI * step / 6f;
                    var point = (radial * Mathf.Cos(a) + width * Mathf.Sin(a)) * thickness;
                    // Vertices are in this transform's local space because the ring object is
                    // parented here with an identity local pose.
                    vertices.Add(transform.InverseTransformPoint(side == 0 ? inner + point : outer - point));
                }
            const int rim = 14;
            for (int step = 0; step < rim; step++)
            {
                triangles.Add(start);
                triangles.Add(start + 1 + step);
                // The modulo wraps the last fan triangle back to the first rim vertex.
                triangles.Add(start + 1 + (step + 1) % rim);
            }
        }
        var ring = new GameObject("Record interaction dashes");
        ring.transform.SetParent(transform, false);
        ringMesh = new Mesh { name = "Record interaction ring" };
        ringMesh.SetVertices(vertices);
        ringMesh.SetTriangles(triangles, 0);
        ringMesh.RecalculateBounds();
        ring.AddComponent<MeshFilter>().sharedMesh = ringMesh;
        ringRenderer = ring.AddComponent<MeshRenderer>();
        ringRenderer.sharedMaterial = interactionRingMaterial;
        ringRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        ringRenderer.receiveShadows = false;
    }

    public bool TryNextRecord()
    {
        if (!isActiveAndEnabled || IsChanging || record == null || songs == null || songs.Length == 0
            || soundManager.Instance == null || soundManager.Instance.musicSource == null || CardenPauseMenu.IsPaused) return false;
        int next = CurrentRecordIndex;
        for (int attempt = 0; attempt < songs.Length; attempt++)
        {
            // The search starts after the current index and skips null clips. Example: with three
            // songs, current 2 and songs[0] null, it picks 1; if every clip is null it returns
            // false.
            next = (next + 1) % songs.Length;
            if (songs[next] == null) continue;
            // The change flag and the sound reservation are set before the coroutine starts, so a
            // second call is refused at once.
            IsChanging = true;
            if (ringRenderer != null) ringRenderer.enabled = false;
            soundManager.Instance.ReserveRecord(this);
            StartCoroutine(ChangeRecord(next));
            return true;
        }
        return false;
    }

    private IEnumerator ChangeRecord(int next)
    {
        // Lift the needle, swing to park, swap the disc, snap it to rest, swing back, lower the
        // needle, then play.
        yield return MoveTonearm(1f, 0f, needleLiftSeconds);
        yield return MoveTonearm(1f, parkedAngle, armSwingSeconds);
        yield return PopFlipAndDropRecord(next);
        RestoreRecord();
        yield return MoveTonearm(1f, 0f, armSwingSeconds);
        yield return MoveTonearm(0f, 0f, needleLiftSeconds);
        RestoreTonearm();
        IsChanging = false;
        // IsChanging is cleared before PlayRecord starts the new clip.
        soundManager.Instance?.PlayRecord(this, songs[next]);
    }

    private IEnumerator MoveTonearm(float lift, float swing, float duration)
    {
        if (tonearm == null) yield break;
        // Interpolation starts from the last applied pose, not from rest.
        float startLift = armLift, startSwing = armSwing, elapsed = 0f;
        while (elapsed < duration)
        {
            // Paused frames do not advance elapsed, so the motion resumes where it stopped.
            if (CardenPauseMenu.IsPaused || AudioListener.pause || Time.timeScale <= 0f)
            {
                yield return null;
                continue;
            }
            elapsed += Time.deltaTime;
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / duration));
            ApplyTonearmPose(Mathf.Lerp(startLift, lift, t), Mathf.Lerp(startSwing, swing, t));
            yield return null;
        }
        // The exact target pose is applied after the loop.
        ApplyTonearmPose(lift, swing);
    }

    private void ApplyTonearmPose(float lift, float swing)
    {
        if (tonearm == null) return;
        armLift = lift; armSwing = swing;
        var worldHinge = tonearm.parent.TransformPoint(hingeInParent);
        var flatNeedle = Vector3.ProjectOnPlane(tonearm.parent.TransformPoint(needleInParent) - worldHinge, Vector3.up);
        var hingeAxis = Vector3.Cross(flatNeedle.normalized, Vector3.up);
        // Swing turns about world up, and lift tilts about a horizontal axis perpendicular to the
        // needle; lift 1 means needleLiftDegrees.
        var worldRotation = Quaternion.AngleAxis(swing, Vector3.up)
            * Quaternion.AngleAxis(lift * needleLiftDegrees, hingeAxis);
        tonearm.rotation = worldRotation * tonearm.parent.rotation * armRestRotation;
        // Position is recomputed so the hinge point stays fixed while the arm rotates.
        tonearm.position = worldHinge - tonearm.TransformVector(tonearmHinge);
    }

    private void RestoreTonearm()
    {
        // The pose values are zeroed even without a tonearm, so the next move starts from rest.
        armLift = armSwing = 0f;
        if (tonearm == null) return;
        tonearm.localPosition = armRestPosition;
        tonearm.localRotation = armRestRotation;
    }

    private IEnumerator PopFlipAndDropRecord(int next)
    {
        var startRotation = record.rotation;
        // Landing is the rest rotation expressed in the parent's current world frame.
        var landingRotation = record.parent.rotation * restRotation;
        // The duration is at least 0.3 and is split 25% rise, 45% flip and 30% drop; for example,
        // 0.9 gives 0.225, 0.405 and 0.27 seconds.
        float duration = Mathf.Max(0.3f, swapSeconds);
        yield return LiftRecord(0f, liftHeight, duration * 0.25f, startRotation, false);

        var axis = Vector3.ProjectOnPlane(transform.right, Vector3.up).normalized;
        // Falls back to world right if this object's right axis points nearly straight up.
        if (axis.sqrMagnitude < 0.001f) axis = Vector3.right;
        bool changed = false;
        float flipDuration = duration * 0.45f;
        float elapsed = 0f;
        while (elapsed < flipDuration)
        {
            if (CardenPauseMenu.IsPaused || AudioListener.pause || Time.timeScale <= 0f)
            {
                yield return null;
                continue;
            }
            elapsed += Time.deltaTime;
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / flipDuration));
            // A full turn on top of the slerp means the disc ends exactly at the landing rotation.
            SetRecordPose(liftHeight, Quaternion.AngleAxis(360f * t, axis)
                * Quaternion.Slerp(startRotation, landingRotation, t));
            // The index and labels change once, when the eased progress reaches halfway through
            // the turn.
            if (!changed && t >= 0.5f)
            {
                CurrentRecordIndex = next;
                if (labels != null && labels.Length > 0)
                {
                    // Example: with next 0 and four labels, the disc shows label 1 and the table
                    // discs show 2, 3, 0, and so on.
                    int playingLabel = (next + 1) % labels.Length;
                    if (recordLabel != null) recordLabel.sprite = labels[playingLabel];
                    RefreshTableRecordArtwork(playingLabel);
                }
                changed = true;
            }
            yield return null;
        }
        yield return LiftRecord(liftHeight, 0f, duration * 0.3f, landingRotation, true);
    }

    private void RefreshTableRecordArtwork(int playingLabelIndex)
    {
        if (tableRecordLabels == null || labels == null || labels.Length == 0) return;
        for (int i = 0; i < tableRecordLabels.Length; i++)
            if (tableRecordLabels[i] != null)
            {
                tableRecordLabels[i].sprite = labels[(playingLabelIndex + i + 1) % labels.Length];
                tableRecordLabels[i].transform.parent.gameObject.SetActive(true);
                tableRecordLabels[i].gameObject.SetActive(true);
                tableRecordLabels[i].enabled = true;
                foreach (var renderer in tableRecordLabels[i].transform.parent.GetComponentsInChildren<MeshRenderer>(true))
                    renderer.enabled = true;
            }
    }

    private IEnumerator LiftRecord(float from, float to, float duration,
        Quaternion rotation, bool falling)
    {
        float elapsed = 0f;
        while (elapsed < duration)
        {
            if (CardenPauseMenu.IsPaused || AudioListener.pause || Time.timeScale <= 0f)
            {
                yield return null;
                continue;
            }
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            // Rising uses a cubic ease-out and falling a quadratic ease-in, so the disc
            // decelerates up and accelerates down.
            float e = falling ? t * t : 1f - Mathf.Pow(1f - t, 3f);
            SetRecordPose(Mathf.Lerp(from, to, e), rotation);
            yield return null;
        }
        SetRecordPose(to, rotation);
    }

    /// Rotate about the visible spindle, never a mesh pivot far from the disc.
    private void SetRecordPose(float height, Quaternion rotation)
    {
        record.localScale = restScale;
        record.rotation = rotation;
        // Places the disc so its spindle point sits at the cached parent-space centre plus height,
        // whatever the rotation.
        record.position = record.parent.TransformPoint(recordCentreInParent)
            + Vector3.up * height - record.TransformVector(recordCentreLocal);
    }

    private void RestoreRecord()
    {
        if (record == null) return;
        record.localPosition = restPosition;
        record.localRotation = restRotation;
        record.localScale = restScale;
    }

    private void OnDisable()
    {
        // A change stopped midway is undone: the poses are restored and the sound reservation is
        // released.
        StopAllCoroutines();
        IsChanging = false;
        if (ringRenderer != null) ringRenderer.enabled = false;
        RestoreRecord();
        RestoreTonearm();
        soundManager.Instance?.ReleaseRecord(this);
    }

    private void OnDestroy()
    {
        if (ringMesh != null) Destroy(ringMesh);
        // Returns the animator to the enabled state recorded in Awake.
        if (authoredAnimator != null) authoredAnimator.enabled = animatorWasEnabled;
    }
}
