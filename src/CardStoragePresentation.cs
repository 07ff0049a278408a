using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.UI;

public sealed class CardStoragePresentation : MonoBehaviour
{
    /// <summary>
    /// Local z step between cards stacked in the same section. A card's z is (-Depth + stackIndex *
    /// StackSpacing) in display units, so the third card (index 2) sits at -0.24 + 0.104 = -0.136.
    /// </summary>
    const float StackSpacing = 0.052f;
    const float Depth = 0.24f;

    /// <summary>
    /// Per-card record. Sync compares id and section against the entries to detect a layout change,
    /// and MoveCards animates height as the card's current lift above its base y.
    /// </summary>
    sealed class View
    {
        public int id, section;
        public RectTransform card;
        public GameObject badge;
        public TMPro.TMP_Text count;
        public GameObject[] nameTags;
        public float height;
    }

    /// <summary>
    /// Kept in entry order, so a view's index equals the entry index passed to Sync and the value
    /// returned by CardAtPointer.
    /// </summary>
    readonly List<View> views = new List<View>();
    GameObject display;
    Canvas canvas;
    MeshRenderer closedBox;
    /// <summary>
    /// Remembers whether the closed mesh was enabled, so ClearDisplay restores that state instead
    /// of forcing the mesh on.
    /// </summary>
    bool wasVisible;
    int selected = -1;
    CinemachineCamera shot;
    RevealCameraBlend blend;
    Coroutine motion, cameraReturn, closingDisplay;
    bool selectionDetailsVisible;
    RectTransform sectionFrame;

    public bool IsSectionFrameVisible =>
        sectionFrame != null && sectionFrame.gameObject.activeSelf;
    public int SelectedIndex => selected;
    public bool IsAnimating => motion != null;
    public CinemachineCamera Shot => shot;

    /// <summary>
    /// Close runs first and may start delayed clean-up coroutines. Open stops them and clears at
    /// once, so a fresh display replaces the old one without waiting for the lid or the camera
    /// blend.
    /// </summary>
    public void Open()
    {
        Close();
        if (closingDisplay != null)
        {
            StopCoroutine(closingDisplay);
            closingDisplay = null;
        }
        ClearDisplay();
        if (cameraReturn != null)
        {
            StopCoroutine(cameraReturn);
            cameraReturn = null;
        }
        ReleaseCamera();
        CardStorageLid lid = GetComponent<CardStorageLid>();
        Vector3 fixtureCenter = lid != null
            ? lid.BodyBounds.center
            : transform.position;
        // Without a lid, the facing comes from the player's position and needs
        // playerMovement.Instance. The result is flattened to the horizontal plane and falls back
        // to world forward when the player stands almost directly over the fixture.
        Vector3 front = lid != null
            ? -transform.forward
            : transform.position - playerMovement.Instance.transform.position;
        front.y = 0;
        if (front.sqrMagnitude < 0.01f) front = Vector3.forward;
        front.Normalize();
        display = new GameObject("Open desk storage");
        // The display's local +z points away from the viewer. The camera below is placed along
        // -front, so local -z faces the camera.
        display.transform.SetPositionAndRotation(
            fixtureCenter,
            Quaternion.LookRotation(front));
        closedBox = GetComponent<MeshRenderer>();
        wasVisible = closedBox != null && closedBox.enabled;
        if (closedBox != null) closedBox.enabled = false;
        if (lid != null)
        {
            lid.SetOpen(true);
        }
        else
        {
            Wall("Bottom", new Vector3(0, -0.3f, 0), new Vector3(0.65f, 0.05f, 0.65f));
            Wall("Back", new Vector3(0, 0, 0.3f), new Vector3(0.65f, 0.65f, 0.05f));
            Wall("Left", new Vector3(-0.3f, 0, 0), new Vector3(0.05f, 0.65f, 0.65f));
            Wall("Right", new Vector3(0.3f, 0, 0), new Vector3(0.05f, 0.65f, 0.65f));
            Wall("Front lip", new Vector3(0, -0.2f, -0.3f),
                new Vector3(0.65f, 0.25f, 0.05f));
        }

        canvas = new GameObject("Stored card artwork", typeof(RectTransform), typeof(Canvas))
            .GetComponent<Canvas>();
        canvas.transform.SetParent(display.transform, false);
        canvas.renderMode = RenderMode.WorldSpace;
        // A 260 x 402 canvas at scale 0.0018461538 (0.48 / 260) covers 0.48 x about 0.742 display
        // units. Card slots use the same 260 x 402 size.
        canvas.GetComponent<RectTransform>().sizeDelta = new Vector2(260, 402);
        canvas.transform.localScale = Vector3.one * 0.0018461538f;

        GameObject shotObject = new GameObject("Desk storage close-up");
        shot = shotObject.AddComponent<CinemachineCamera>();
        // Priority 110 lets this camera win over any live Cinemachine camera with a lower
        // priority.
        shot.Priority = 110;
        shot.Lens = LensSettings.Default;
        shot.Lens.FieldOfView = 42;
        shot.Lens.NearClipPlane = 0.03f;
        Vector3 target = fixtureCenter + Vector3.up * 0.2f;
        // The camera sits 2.65 units in front and 1.3 up and aims 0.2 above the fixture centre.
        // PreviousStateIsValid is cleared so the camera starts from this pose without damping from
        // an earlier state.
        Vector3 position = fixtureCenter - front * 2.65f + Vector3.up * 1.3f;
        shot.transform.SetPositionAndRotation(
            position, Quaternion.LookRotation(target - position));
        shot.PreviousStateIsValid = false;
        blend = new RevealCameraBlend(shot, 0.7f, 0.7f);
    }

    /// <summary>
    /// Builds one box wall under the display. The collider is removed so the preview walls take no
    /// part in physics or raycasts.
    /// </summary>
    void Wall(string name, Vector3 position, Vector3 size)
    {
        GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        wall.name = name;
        wall.transform.SetParent(display.transform, false);
        wall.transform.localPosition = position;
        wall.transform.localScale = size;
        Destroy(wall.GetComponent<Collider>());
        // Reuse the closed box's material for the stand-in walls.
        if (closedBox != null)
            wall.GetComponent<MeshRenderer>().sharedMaterial =
                closedBox.sharedMaterial;
    }

    /// <summary>
    /// index is clamped into range, and a negative index or an empty list means no selection. The
    /// slots are rebuilt only when the sequence of (cardId, section) pairs differs, so count-only
    /// changes keep the existing cards and their animation.
    /// </summary>
    public void Sync(
        IReadOnlyList<CardStorageBox.Entry> entries,
        int index)
    {
        if (display == null) return;
        bool layoutChanged = views.Count != entries.Count;
        if (!layoutChanged)
            for (int i = 0; i < entries.Count; i++)
                if (views[i].id != entries[i].cardId
                    || views[i].section != entries[i].section)
                    layoutChanged = true;
        if (layoutChanged)
        {
            // Hides the old selection's badge before the views are destroyed. Setting selected
            // back to -1 makes the selection step below run again for the rebuilt cards.
            selectionDetailsVisible = false;
            UpdateBadges();
            if (motion != null) StopCoroutine(motion);
            motion = null;
            foreach (View old in views) Destroy(old.card.gameObject);
            views.Clear();
            selected = -1;
            for (int section = 0; section < entries.Count; section++)
            {
                // The stack depth is the number of earlier entries in the same section. For
                // example, sections [0, 1, 0, 0] give depths 0, 0, 1, 2.
                int depth = 0;
                for (int previous = 0; previous < section; previous++)
                    if (entries[previous].section == entries[section].section)
                        depth++;
                CreateCard(entries[section], depth);
            }
        }

        // For example, index 7 with 5 entries selects 4.
        int wanted = entries.Count == 0 || index < 0
            ? -1 : Mathf.Clamp(index, 0, entries.Count - 1);
        for (int i = 0; i < views.Count; i++)
        {
            // This relies on views matching entries one to one, which the rebuild above
            // guarantees.
            views[i].count.text = entries[i].count.ToString();
        }
        // The first UpdateBadges hides details on the previous card while selected still points to
        // it. The second shows them on the new one. The new coroutine starts from each card's
        // current height, so an interrupted animation continues smoothly.
        if (selected != wanted)
        {
            selectionDetailsVisible = false;
            UpdateBadges();
            selected = wanted;
            selectionDetailsVisible = selected >= 0;
            UpdateBadges();
            if (motion != null) StopCoroutine(motion);
            motion = StartCoroutine(ChangeSelection());
        }
        UpdateBadges();
    }

    /// <summary>
    /// Requires a CardStorageBox on the same object. The dashed frame is built once and reused, and
    /// later calls only move it and reset its size.
    /// </summary>
    public void ShowSection(int section, bool visible)
    {
        if (display == null) return;
        if (!visible)
        {
            if (sectionFrame != null) sectionFrame.gameObject.SetActive(false);
            return;
        }

        CardStorageBox box = GetComponent<CardStorageBox>();
        CardStorageLid lid = GetComponent<CardStorageLid>();
        Vector3 size = lid != null ? lid.BodySize : Vector3.one * 0.65f;
        // Leaves a 0.045 margin. For example, a 0.65 body with 3 sections gives 0.65 / 3 - 0.045 ≈
        // 0.172 wide and 0.605 deep.
        float width = size.x / box.SectionCount - 0.045f;
        float depth = size.z - 0.045f;
        if (sectionFrame == null)
        {
            sectionFrame = new GameObject("Selected storage section",
                typeof(RectTransform), typeof(Canvas)).GetComponent<Canvas>()
                .transform as RectTransform;
            Canvas canvas = sectionFrame.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.sortingLayerID = this.canvas.sortingLayerID;
            // One sorting step below the card canvas, so the dashes draw beneath the cards.
            canvas.sortingOrder = this.canvas.sortingOrder - 1;
            sectionFrame.SetParent(display.transform, false);
            sectionFrame.localRotation = Quaternion.identity;

            // The rim is a profile line in display space with x zeroed. Each profile point maps
            // p.x to mesh-local z and p.y to mesh-local y at the mesh's centre x, raised by 0.025
            // along the fixture's up axis. With fewer than two points, a flat line across the top
            // of the body is used instead.
            List<Vector3> rim = new List<Vector3>();
            MeshFilter mesh = GetComponent<MeshFilter>();
            if (mesh != null && mesh.sharedMesh != null
                && box.selectionRimProfile != null
                && box.selectionRimProfile.Length >= 2)
            {
                foreach (Vector2 p in box.selectionRimProfile)
                {
                    Vector3 local = display.transform.InverseTransformPoint(
                        mesh.transform.TransformPoint(
                            new Vector3(mesh.sharedMesh.bounds.center.x, p.y, p.x))
                        + transform.up * 0.025f);
                    local.x = 0;
                    rim.Add(local);
                }
            }
            else
            {
                rim.Add(new Vector3(0, size.y * 0.5f + 0.025f,
                    -depth * 0.5f));
                rim.Add(new Vector3(0, size.y * 0.5f + 0.025f,
                    depth * 0.5f));
            }

            // Sorting by z makes the rails run front to back. Both end caps then span the true
            // first and last rim points.
            rim.Sort((a, b) => a.z.CompareTo(b.z));
            // Each side rail carries one running phase across all of its segments, so the dash
            // pattern continues across the bends.
            foreach (float offsetX in new[] { -width * 0.5f, width * 0.5f })
            {
                float phase = 0;
                for (int i = 1; i < rim.Count; i++)
                    Dash(rim[i - 1] + Vector3.right * offsetX,
                        rim[i] + Vector3.right * offsetX,
                        ref phase);
            }
            // Each end cap starts its pattern fresh at phase 0.
            float end = 0;
            Dash(rim[0] - Vector3.right * width * 0.5f,
                rim[0] + Vector3.right * width * 0.5f,
                ref end);
            end = 0;
            Dash(rim[rim.Count - 1] - Vector3.right * width * 0.5f,
                rim[rim.Count - 1] + Vector3.right * width * 0.5f,
                ref end);
        }
        sectionFrame.gameObject.SetActive(true);
        // Centres the section index around zero. With 3 sections of about 0.217, sections 0, 1 and
        // 2 sit at about -0.217, 0 and +0.217. CreateCard uses the same formula.
        sectionFrame.localPosition = new Vector3((section
            - (box.SectionCount - 1) * 0.5f) * size.x / box.SectionCount, 0, 0);
        sectionFrame.sizeDelta = new Vector2(width, depth);
    }

    /// <summary>
    /// Places flat Image dashes from start to end with a pitch of 0.09, each covering up to 0.052,
    /// which leaves 0.038 between dashes. phase carries the distance already drawn. For example,
    /// phase 0.2 gives 0.2 % 0.09 = 0.02, so d starts at -0.02 and the first dash is clipped to [0,
    /// 0.032].
    /// </summary>
    void Dash(Vector3 start, Vector3 end, ref float phase)
    {
        float length = Vector3.Distance(start, end);
        Vector3 direction = (end - start).normalized;
        const float pitch = 0.09f;
        const float gap = 0.052f;
        // side is a normal perpendicular to the segment, flipped to point upward. With forward =
        // side and up = cross(side, direction), the image's right axis works out to direction, so
        // each dash's width runs along the line and its face points up.
        Vector3 side = Mathf.Abs(direction.x) > 0.9f
            ? Vector3.up
            : Vector3.Cross(direction, Vector3.right).normalized;
        if (Vector3.Dot(side, Vector3.up) < 0) side = -side;
        for (float d = -(phase % pitch); d < length; d += pitch)
        {
            float start2 = Mathf.Max(0, d);
            float end2 = Mathf.Min(d + gap, length);
            if (end2 <= start2) continue;
            Image dash = new GameObject("Section dash", typeof(RectTransform),
                typeof(Image)).GetComponent<Image>();
            dash.transform.SetParent(sectionFrame, false);
            dash.raycastTarget = false;
            dash.color = new Color(1f, 0.96f, 0.78f, 1);
            RectTransform rect = dash.rectTransform;
            rect.sizeDelta = new Vector2(end2 - start2, 0.016f);
            rect.localRotation = Quaternion.LookRotation(
                side, Vector3.Cross(side, direction).normalized);
            rect.localPosition = start + direction
                * (start2 + (end2 - start2) * 0.5f);
        }
        phase += length;
    }

    void CreateCard(CardStorageBox.Entry entry, int index)
    {
        // The copy is built inside an inactive staging object so its
        // behaviours can be stripped before it ever becomes active.
        CardID definition = CardManager.Instance.GetCardById(entry.cardId);
        GameObject staging = new GameObject("Artwork staging");
        staging.SetActive(false);
        // Without a prefab, a plain placeholder with an Image is created unparented. The check
        // below moves it under the inactive staging object as well.
        GameObject copy = definition != null && definition.cardPrefab != null
            ? Instantiate(definition.cardPrefab, staging.transform, false)
            : new GameObject("Unavailable card artwork",
                typeof(RectTransform), typeof(Image));
        if (copy.transform.parent == null)
            copy.transform.SetParent(staging.transform, false);
        foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
            // Only the UI components are kept; the preview needs the artwork,
            // not the card's game logic.
            if (!(behaviour is UnityEngine.EventSystems.UIBehaviour))
                DestroyImmediate(behaviour);
        // Hides the prefab's own quantity display, since the badge created below shows the stored
        // count instead.
        foreach (Transform tag in copy.GetComponentsInChildren<Transform>(true))
            if (tag.name == "Quantity")
                tag.gameObject.SetActive(false);
        List<GameObject> nameTags = new List<GameObject>();
        foreach (RectTransform rect in copy.GetComponentsInChildren<RectTransform>(true))
        {
            if (rect.name.StartsWith("NameTag", System.StringComparison.Ordinal)
                || rect.name == "NameBar")
                nameTags.Add(rect.gameObject);
        }
        // Cards without any name tag borrow a clone of the NameTag child from the card with id 1.
        if (nameTags.Count == 0)
        {
            Transform fallbackTag = CardManager.Instance.GetCardById(1)
                ?.cardPrefab?.transform.Find("NameTag");
            if (fallbackTag != null)
                nameTags.Add(Instantiate(fallbackTag.gameObject, copy.transform, false));
        }
        foreach (GameObject tag in nameTags)
        {
            foreach (TMPro.TMP_Text text in tag.GetComponentsInChildren<TMPro.TMP_Text>(true))
                if (text.transform.parent.name != "Quantity")
                    text.text = definition != null
                        ? definition.cardName
                        : "Unknown card";
            // Name tags stay hidden until UpdateBadges shows them for the selected card.
            tag.SetActive(false);
        }
        foreach (Graphic graphic in copy.GetComponentsInChildren<Graphic>(true))
            graphic.raycastTarget = false;
        copy.name = "Stored " + (definition != null ? definition.cardName : "Unknown card");
        RectTransform slot = new GameObject(copy.name + " slot",
            typeof(RectTransform)).GetComponent<RectTransform>();
        slot.SetParent(canvas.transform, false);
        slot.pivot = slot.anchorMin = slot.anchorMax = new Vector2(.5f, .5f);
        slot.sizeDelta = new Vector2(260, 402);
        slot.localScale = Vector3.one;
        slot.localRotation = Quaternion.identity;
        RectTransform rectTransform = copy.GetComponent<RectTransform>();
        rectTransform.SetParent(slot, false);
        rectTransform.pivot = rectTransform.anchorMin = rectTransform.anchorMax = new Vector2(.5f, .5f);
        rectTransform.sizeDelta = new Vector2(260, 402);
        rectTransform.localScale = Vector3.one;
        rectTransform.localRotation = Quaternion.identity;
        rectTransform.anchoredPosition3D = Vector3.zero;
        RectTransform artwork = copy.transform.Find("MainColor") as RectTransform;
        Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(
            rectTransform, artwork != null ? artwork : rectTransform);
        // Fits the MainColor artwork, or the whole card, into 260 x 402 and then centres it. For
        // example, 300 x 500 bounds give min(0.867, 0.804) = 0.804. Mathf.Max(1, ...) stops empty
        // bounds from dividing by zero.
        float fit = Mathf.Min(260 / Mathf.Max(1, bounds.size.x),
            402 / Mathf.Max(1, bounds.size.y));
        rectTransform.localScale = Vector3.one * fit;
        rectTransform.localPosition = -bounds.center * fit;
        // Back-to-front so lower stacked cards do not paint over upper tags.
        float outerScale = canvas.transform.localScale.x;
        int sections = GetComponent<CardStorageBox>().SectionCount;
        CardStorageLid lid = GetComponent<CardStorageLid>();
        float sectionWidth = (lid != null ? lid.BodySize.x : 0.65f) / sections;
        float x = (entry.section - (sections - 1) * 0.5f) * sectionWidth;
        // Slot coordinates are in canvas units, so display-space offsets are divided by the canvas
        // scale. For example, a y of 0.1 becomes about 54.2. MoveCards uses the same 0.1 base.
        slot.localPosition = new Vector3(x / outerScale, 0.1f / outerScale,
            (-Depth + index * StackSpacing) / outerScale);
        slot.SetAsFirstSibling();
        // By this point the copy has been reparented to the slot, so destroying the empty staging
        // object leaves the card in place.
        copy.SetActive(true);
        Destroy(staging);

        // Quantity badge in the card's top right corner.
        GameObject badge = Instantiate(Resources.Load<GameObject>("UI/CardQuantityBadge"),
            slot, false);
        badge.name = "Stored quantity";
        RectTransform rt = badge.GetComponent<RectTransform>();
        // The badge is pinned to the top-right corner, inset by 8 units, as an 88 x 88 disc.
        rt.anchorMin = rt.anchorMax = new Vector2(1, 1);
        rt.pivot = new Vector2(0.8f, 0.8f);
        rt.anchoredPosition = new Vector2(-8, -8);
        rt.sizeDelta = new Vector2(88, 88);
        rt.localScale = Vector3.one;
        rt.localRotation = Quaternion.identity;
        Image disc = badge.GetComponent<Image>();
        if (disc)
        {
            disc.sprite = GroupCardEditUI.CircleSprite;
            disc.type = Image.Type.Simple;
            disc.color = new Color(1f, 0.518f, 0f, 1);
            disc.preserveAspect = true;
            disc.raycastTarget = false;
        }
        TMPro.TMP_Text count = badge.GetComponentInChildren<TMPro.TMP_Text>(true);
        count.text = entry.count.ToString();
        count.color = Color.white;
        count.raycastTarget = false;
        RectTransform countRect = count.rectTransform;
        // The count text fills the badge minus 4 units on each side, at a fixed size 38.
        countRect.anchorMin = Vector2.zero;
        countRect.anchorMax = Vector2.one;
        countRect.pivot = new Vector2(.5f, .5f);
        countRect.localScale = Vector3.one;
        countRect.localRotation = Quaternion.identity;
        countRect.offsetMin = new Vector2(4, 4);
        countRect.offsetMax = new Vector2(-4, -4);
        count.margin = Vector4.zero;
        count.enableAutoSizing = false;
        count.fontSize = 38;
        count.alignment = TMPro.TextAlignmentOptions.CenterGeoAligned;
        badge.SetActive(false);
        views.Add(new View
        {
            id = entry.cardId,
            section = entry.section,
            card = slot,
            badge = badge,
            count = count,
            nameTags = nameTags.ToArray()
        });
    }

    /// <summary>
    /// Lowers all cards over 0.18 s, then raises only the selected card over 0.26 s. Clearing
    /// motion at the end makes IsAnimating report false.
    /// </summary>
    IEnumerator ChangeSelection()
    {
        yield return MoveCards(false, 0.18f);
        yield return MoveCards(true, 0.26f);
        motion = null;
    }

    /// <summary>
    /// Snapshots the starting heights, so each card eases from wherever an interrupted animation
    /// left it. Unscaled time keeps the animation running at timeScale 0, and elapsed does not
    /// advance while CardenPauseMenu reports a pause. The clamped final step applies the exact
    /// target heights before the loop exits.
    /// </summary>
    IEnumerator MoveCards(bool raise, float duration)
    {
        float[] starts = views
            .ConvertAll(v => v.height).ToArray();
        float elapsed = 0;
        while (elapsed < duration)
        {
            if (!CardenPauseMenu.IsPaused)
                elapsed += Time.unscaledDeltaTime;
            float eased = Mathf.SmoothStep(0, 1, Mathf.Clamp01(elapsed / duration));
            for (int i = 0; i < views.Count; i++)
            {
                View card = views[i];
                // Only a raise targets a lift of 0.43, and only for the selected card. Every other
                // case targets 0.
                card.height = Mathf.Lerp(starts[i], raise && i == selected
                    ? 0.43f : 0, eased);
                Vector3 position = card.card.localPosition;
                position.y = (0.1f + card.height) / canvas.transform.localScale.x;
                card.card.localPosition = position;
            }
            yield return null;
        }
    }

    /// <summary>
    /// Only the selected card shows its badge and name tags, and only while selectionDetailsVisible
    /// is set.
    /// </summary>
    void UpdateBadges()
    {
        for (int i = 0; i < views.Count; i++)
        {
            bool active = selectionDetailsVisible && i == selected;
            views[i].badge.SetActive(active);
            foreach (GameObject tag in views[i].nameTags)
                tag.SetActive(active);
        }
    }

    /// <summary>
    /// Returns -1 when the pointer is over any active card in the TestingHand, so hand cards take
    /// precedence over the stored cards. Overlay canvases are tested with a null camera and other
    /// canvases with their own world camera.
    /// </summary>
    public int CardAtPointer(Vector2 pointer)
    {
        if (Camera.main == null) return -1;
        TestingHand hand = TestingHand.Instance;
        if (hand != null)
        {
            foreach (RectTransform handCard in hand.cards)
            {
                if (handCard == null || !handCard.gameObject.activeInHierarchy)
                    continue;
                RectTransform artwork = handCard.Find("MainColor") as RectTransform;
                Canvas ownerCanvas = handCard.GetComponentInParent<Canvas>();
                if (artwork != null && RectTransformUtility.RectangleContainsScreenPoint(
                    artwork, pointer, ownerCanvas != null
                        && ownerCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                            ? ownerCanvas.worldCamera : null))
                    return -1;
            }
        }
        // Card bounds overlap while they are arranged as a stack. Test the
        // selected card first so the rest of its art remains clickable even
        // when its combined rectangle happens to contain a different card.
        if (selected >= 0 && selected < views.Count
            && RectTransformUtility.RectangleContainsScreenPoint(
                views[selected].card, pointer, Camera.main))
            return selected;
        // Any other overlap resolves to the lowest index.
        for (int i = 0; i < views.Count; i++)
            if (RectTransformUtility.RectangleContainsScreenPoint(
                views[i].card, pointer, Camera.main)) return i;
        return -1;
    }

    /// <summary>
    /// Each step checks its own state, so Close can run when nothing is open, as Open relies on.
    /// </summary>
    public void Close()
    {
        selectionDetailsVisible = false;
        UpdateBadges();
        CardStorageLid lid = GetComponent<CardStorageLid>();
        lid?.SetOpen(false);
        if (motion != null) StopCoroutine(motion);
        motion = null;
        if (sectionFrame != null) sectionFrame.gameObject.SetActive(false);
        if (display != null && closingDisplay == null)
        {
            // Cards stay visible while the lid is still partly open and are cleared when it shuts.
            // A coroutine needs an active, enabled component, so otherwise the display is cleared
            // at once. The closingDisplay check prevents a second waiter.
            if (isActiveAndEnabled && lid != null && lid.OpenAmount > 0f)
                closingDisplay = StartCoroutine(KeepCardsUntilClosed(lid));
            else ClearDisplay();
        }
        if (shot != null)
        {
            // Deactivate the close-up at once; it is released after the blend.
            shot.gameObject.SetActive(false);
            if (cameraReturn != null) StopCoroutine(cameraReturn);
            // When the component is inactive, no coroutine can wait for the blend, so the camera
            // is released immediately.
            if (isActiveAndEnabled)
                cameraReturn = StartCoroutine(ReturnCamera());
            else ReleaseCamera();
        }
    }

    /// <summary>
    /// This lowering is not stored in motion, so IsAnimating stays false while the lid closes. A
    /// destroyed lid also ends the wait.
    /// </summary>
    IEnumerator KeepCardsUntilClosed(CardStorageLid lid)
    {
        yield return MoveCards(false, 0.15f);
        while (lid != null && lid.OpenAmount > 0f) yield return null;
        ClearDisplay();
        closingDisplay = null;
    }

    void ClearDisplay()
    {
        if (display != null)
        {
            // Destroy takes effect at the end of the frame, so the display is hidden first to
            // remove it at once. Destroying it also removes the cards and the section frame
            // beneath it, which is why only the references are dropped here.
            display.SetActive(false);
            Destroy(display);
            display = null;
        }
        sectionFrame = null;
        views.Clear();
        selected = -1;
        if (closedBox != null) closedBox.enabled = wasVisible;
    }

    IEnumerator ReturnCamera()
    {
        yield return RevealCameraBlend.Wait(shot);
        ReleaseCamera();
        cameraReturn = null;
    }

    void ReleaseCamera()
    {
        blend?.Dispose();
        blend = null;
        if (shot != null) Destroy(shot.gameObject);
        shot = null;
    }

    /// <summary>
    /// While disabling, isActiveAndEnabled is false, so Close clears and releases directly. The
    /// extra steps stop a closing coroutine that an earlier Close already started.
    /// </summary>
    void OnDisable()
    {
        Close();
        if (closingDisplay != null)
        {
            StopCoroutine(closingDisplay);
            closingDisplay = null;
        }
        ClearDisplay();
        ReleaseCamera();
    }
}
