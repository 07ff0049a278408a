/*
 * Builds a two-page collections spread inside the guidebook at runtime. It hides the card vault
 * section's canvases and puts twelve specimen slots, three filter tabs and three page buttons on
 * new world-space canvases. Bug and fish entries are gathered from the scene once, each as sprite
 * parts with matrices that fit them into a slot. Refresh filters entries into `visible` and maps
 * the current spread onto the slots, while RefreshFocus draws focus on either a slot or a control.
 * Choosing a caught, unrevealed slot records the reveal and plays a peel coroutine; choosing a
 * revealed one opens a sticker popup. Prepare must run first, because Build reads `guide`.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.EventSystems;

// Builds the guidebook's collections spread at runtime. Each specimen stays a
// silhouette sticker until it is caught and its sticker is peeled.
[DisallowMultipleComponent]
public sealed class GuidebookCollectionsPage : MonoBehaviour
{
    /// <summary>
    /// Enum values double as tab indices and as the first three indices of `controls`, since Build
    /// registers the tabs in enum order before BACK, PREVIOUS and NEXT.
    /// </summary>
    public enum CollectionFilter { All, Bugs, Fish }
    /// <summary>
    /// One page holds six slots, so a spread holds twelve; slots 0 to 5 sit on the left page and 6
    /// to 11 on the right.
    /// </summary>
    public const int PerPage = 6; const int PerSpread = 12;
    /// <summary>
    /// Artwork is scaled to fit ArtworkSafeSize wide and ArtworkSafeHeight tall. For example,
    /// bounds of 2 by 1 give a fit of min(100/2, 68/1) = 50.
    /// </summary>
    const float ArtworkSize = 108f; const float ArtworkSafeSize = 100f;
    const float ArtworkSafeHeight = 68f; // keeps every sprite inside its delicate frame
    public const float PeelDuration = 0.85f;

    static readonly Color Ink = new Color32(112, 78, 51, 255);
    readonly List<Entry> entries = new List<Entry>(), visible = new List<Entry>();
    readonly List<Slot> slots = new List<Slot>(); readonly List<Image> tabs = new List<Image>();
    readonly List<TMP_Text> counters = new List<TMP_Text>(); readonly List<Button> controls = new List<Button>();
    FieldGuideNav guide; TMP_FontAsset font; Sprite tape, pill; Material silhouetteMaterial;
    RectTransform left, right; CollectionFilter filter;
    int spread, focused, focusedControl; bool buttonsFocused;
    public int EntryCount => entries.Count;
    public int FilteredCount => visible.Count;
    /// <summary>
    /// Ceiling division that never returns less than 1, so the modulo in Turn and the clamp in
    /// Refresh still work on an empty filter. For example, 13 visible entries give (13 + 11) / 12 =
    /// 2 spreads.
    /// </summary>
    public int SpreadCount => Mathf.Max(1, (visible.Count + PerSpread - 1) / PerSpread);
    /// <summary>
    /// Stays false until Prepare sets `guide`, so every click and select handler ignores input
    /// before then.
    /// </summary>
    bool CanInteract => guide != null && guide.CanInteractWithCollections;

    /// <summary>
    /// Replaces any contents-page text that reads "card vault", ignoring case and surrounding
    /// spaces, with "collections". Does nothing if there is no contents section or root.
    /// </summary>
    public static void RenameContents(FieldGuideNav owner)
    {
        var contents = owner.GetComponent<GuidebookSpreadBook>()?.Find(GuidebookSection.Contents);
        if (contents?.root == null) return;
        foreach (var text in contents.root.GetComponentsInChildren<TMP_Text>(true))
            if (text.text.Trim().Equals("card vault", StringComparison.OrdinalIgnoreCase)) text.text = "collections";
    }

    /// <summary>
    /// `left` doubles as the built flag, so Build runs only on the first call and later calls only
    /// reset state and redraw.
    /// </summary>
    public void Prepare(FieldGuideNav owner)
    {
        guide = owner;
        if (left == null) Build();
        // Stops any running peel and clears the slot flags. Refresh then redraws each active slot,
        // and RefreshSlot zeroes a half-finished peel because `peeling` is now false.
        foreach (var slot in slots) slot.peeling = slot.selected = false; StopAllCoroutines();
        buttonsFocused = false;
        Refresh();
    }

    /// <summary>
    /// Bugs are kept only if CanSpawn is true for some weather with either first argument. Fish
    /// must be available in the demo and catchable in some habitat and weather. Both lists keep the
    /// first item per ID and are sorted by ID, with bugs ahead of fish, and this order sets the
    /// number printed on each slot.
    /// </summary>
    void LoadEntries()
    {
        entries.Clear();
        // Bugs come from every zone's bug category. Dedupe by bugID, since
        // the same bug can be listed by several zones.
        foreach (var insect in FindObjectsByType<ZoneTrigger>(FindObjectsInactive.Include)
            .Where(z => z.BugCategory != null)
            .SelectMany(z => z.BugCategory.possibleBugs)
            .Where(b => b != null && Enum.GetValues(typeof(WeatherLogic.WeatherType)).Cast<WeatherLogic.WeatherType>()
                .Any(w => b.CanSpawn(true, w, false) || b.CanSpawn(false, w, false)))
            .GroupBy(b => b.bugID).Select(g => g.First()).OrderBy(b => b.bugID))
        {
            // BuildBugParts fills `parts`, and a bug with no body or wing sprites is left out of
            // the collection.
            var item = new Entry { bug = true, id = insect.bugID, name = insect.bugName, insect = insect };
            BuildBugParts(item); if (item.parts.Count > 0) entries.Add(item);
        }
        // Demo fish only.
        foreach (var fish in FindObjectsByType<FishingManager>(FindObjectsInactive.Include).Where(m => m.catchCatalog != null && m.catchCatalog.fishList != null)
            .SelectMany(m => m.catchCatalog.fishList).Where(f => f != null && f.availableInDemo && Enum.GetValues(typeof(WeatherLogic.WeatherType)).Cast<WeatherLogic.WeatherType>().Any(w =>
                Enum.GetValues(typeof(FishVarietiesManager.Habitat)).Cast<FishVarietiesManager.Habitat>().Any(h => f.CanCatch(h, true, w, false) || f.CanCatch(h, false, w, false))))
            .GroupBy(f => f.ID).Select(g => g.First()).OrderBy(f => f.ID))
        {
            var item = new Entry { id = fish.ID, name = fish.collectibleName, fish = fish };
            if (fish.mainImage != null)
            {
                // The bounds start at the first vertex, so the origin is not forced inside. The
                // matrix maps p to fit * (p - center). For example, vertices spanning x -1..3 and
                // y 0..1 give center (1, 0.5) and fit min(25, 68) = 25, so the fish is centered
                // and 100 units wide. Unlike bugs, the fit has no 150 cap.
                var points = fish.mainImage.vertices; var bounds = new Bounds(points[0], Vector3.zero);
                foreach (var point in points) bounds.Encapsulate(point);
                float fit = Mathf.Min(ArtworkSafeSize / Mathf.Max(.001f, bounds.size.x), ArtworkSafeHeight / Mathf.Max(.001f, bounds.size.y));
                item.parts.Add(new Part { sprite = fish.mainImage, matrix = Matrix4x4.TRS(-bounds.center * fit, Quaternion.identity, Vector3.one * fit) });
            }
            if (item.parts.Count > 0) entries.Add(item);
        }
    }
    /// <summary>
    /// Collects the prefab's body and wing renderers and expresses them all in one flat frame. It
    /// then scales and centers the whole group so it fits the artwork box.
    /// </summary>
    static void BuildBugParts(Entry entry)
    {
        // Use bodies and wings only.
        var parts = entry.insect.bugPrefab.GetComponentsInChildren<SpriteRenderer>(true)
            .Where(r => r.sprite != null && (r.name.IndexOf("Bug Body", StringComparison.OrdinalIgnoreCase) >= 0 || r.name.IndexOf("Wing", StringComparison.OrdinalIgnoreCase) >= 0)).ToArray();
        // A prefab with no matching renderers leaves `parts` empty, and LoadEntries then drops the
        // entry.
        if (parts.Length == 0) return;
        var bounds = new Bounds();
        bool first = true;
        // Express every part relative to the first part's world pose, then
        // flatten depth.
        var basis = parts[0].transform;
        // Undoes the first part's world translation and then its rotation, but not its scale, so
        // the first part sits at the origin without rotation.
        var normalize = Matrix4x4.Rotate(Quaternion.Inverse(basis.rotation)) * Matrix4x4.Translate(-basis.position);
        // Zeroing m22 makes the whole third row zero, so every transformed point gets z = 0.
        var flipBasis = Matrix4x4.identity; flipBasis.m22 = 0;
        foreach (var r in parts)
        {
            // The renderer's flip is applied as a scale on the sprite.
            var matrix = flipBasis * normalize * r.transform.localToWorldMatrix
                * Matrix4x4.Scale(new Vector3(r.flipX ? -1 : 1, r.flipY ? -1 : 1, 1));
            // The first transformed vertex seeds the bounds, so a default Bounds at the origin
            // cannot stretch the box.
            foreach (var pt in r.sprite.vertices) { var p = matrix.MultiplyPoint3x4(pt); if (first) { bounds = new Bounds(p, Vector3.zero); first = false; } else bounds.Encapsulate(p); }
            entry.parts.Add(new Part { sprite = r.sprite, matrix = matrix });
        }
        // The fit is capped at 150. For example, bounds of 0.8 by 0.5 give min(150, 125, 136) =
        // 125.
        float fit = Mathf.Min(150f, ArtworkSafeSize / Mathf.Max(.001f, bounds.size.x), ArtworkSafeHeight / Mathf.Max(.001f, bounds.size.y));
        // Translates the bounds center to the origin and then scales, so the assembled bug is
        // centered in the art rect.
        var center = Matrix4x4.Scale(Vector3.one * fit) * Matrix4x4.Translate(-bounds.center);
        // Part is a struct, so each altered copy must be written back into the list.
        for (int i = 0; i < entry.parts.Count; i++) { var p = entry.parts[i]; p.matrix = center * p.matrix; entry.parts[i] = p; }
    }
    /// <summary>
    /// Creates a 430 by 700 world-space canvas as a sibling of the side's first Canvas. First()
    /// throws if the side has none. It is turned 180 degrees about Y and scaled by 0.00115, which
    /// is roughly 0.49 by 0.8 world units.
    /// </summary>
    RectTransform Host(Transform side)
    {
        var canvas = side.GetComponentsInChildren<Canvas>(true).First();
        var host = Rect("Collections page", canvas.transform.parent, new Vector2(430, 700));
        host.localPosition = canvas.transform.localPosition; host.localRotation = Quaternion.Euler(0, 180, 0); host.localScale = Vector3.one * .00115f;
        var detail = side.GetComponentsInChildren<SpriteRenderer>(true).FirstOrDefault(r => r.name == "Page Line Detailing");
        // When the page has a "Page Line Detailing" sprite, the host moves to that sprite's center
        // in x and y and keeps its own depth.
        if (detail != null && detail.sprite != null) { Vector3 c = QuestPagePolish.RelativeLayout(detail.transform, host.parent).MultiplyPoint3x4(detail.sprite.bounds.center); host.localPosition = new Vector3(c.x, c.y, host.localPosition.z); }
        var hostCanvas = host.gameObject.AddComponent<Canvas>(); hostCanvas.renderMode = RenderMode.WorldSpace; hostCanvas.worldCamera = canvas.worldCamera;
        // Update reads this CanvasGroup every frame to block input while the guide is not
        // interactive.
        host.gameObject.AddComponent<GraphicRaycaster>(); host.gameObject.AddComponent<CanvasGroup>();
        // Hides the original section canvas, so only the generated page shows on this side.
        canvas.gameObject.SetActive(false); return host;
    }
    /// <summary>
    /// Requires `guide` to be set. It throws if the silhouette shader resource is missing, before
    /// any page is built.
    /// </summary>
    void Build()
    {
        RenameContents(guide);
        // Inside Build, `spread` is the local card vault section, which hides the field of the
        // same name.
        var book = guide.GetComponent<GuidebookSpreadBook>(); var spread = book.Find(GuidebookSection.CardVault);
        font = spread.root.GetComponentInChildren<TMP_Text>(true).font;
        tape = spread.left.GetComponentsInChildren<Image>(true).FirstOrDefault(i => i.name == "Tape")?.sprite;
        pill = Resources.Load<Sprite>("UI/HomeEditorControlPill");
        var shader = Resources.Load<Shader>("UI/CollectionSilhouette");
        if (shader == null) throw new InvalidOperationException("Missing Collections silhouette shader.");
        // The runtime material is flagged DontSave and hidden, and OnDestroy destroys it.
        silhouetteMaterial = new Material(shader) { name = "Collection silhouette (runtime)", hideFlags = HideFlags.HideInHierarchy | HideFlags.HideInInspector | HideFlags.DontSave };
        LoadEntries(); left = Host(spread.left); right = Host(spread.right);
        Heading(left, "COLLECTIONS"); Heading(right, "PEEL & DISCOVER");
        // Tabs sit at x = -124, 0 and 124. Each button gets an action listener here and a focus
        // listener from RegisterControl.
        foreach (CollectionFilter category in Enum.GetValues(typeof(CollectionFilter)))
        { var tab = Surface(category + " filter", left, new Vector2(112, 36), new Vector2(-124 + (int)category * 124, 249)); tabs.Add(tab); Label(tab.transform, category.ToString().ToUpperInvariant(), 19, tab.rectTransform.sizeDelta, Vector2.zero, true); var btn = tab.gameObject.AddComponent<Button>(); btn.targetGraphic = tab; RegisterControl(btn); btn.onClick.AddListener(() => { if (CanInteract) SetFilter(category); }); }
        Label(right, "Catch a species, then tap its glowing sticker.", 18, new Vector2(390, 40), new Vector2(0, 249));
        // Builds six slots per page, so `slots` ends with left slots at 0 to 5 and right slots at
        // 6 to 11. It also adds one counter per page.
        foreach (var page in new[] { left, right }) { for (int i = 0; i < PerPage; i++) BuildSlot(page, i); counters.Add(Label(page, "", 18, new Vector2(380, 28), new Vector2(0, -274))); }
        // Unlike PREVIOUS and NEXT, BACK leaves this page for the contents section.
        ActionButton(left, "BACK", new Vector2(-123, -315), () => { guide.currentPage = 1; guide.ShowSection(GuidebookSection.Contents); });
        ActionButton(left, "PREVIOUS", new Vector2(60, -315), () => Turn(-1)); ActionButton(right, "NEXT", new Vector2(122, -315), () => Turn(1));
    }
    // Both headings get the same pencil underline the contents page draws
    // under QUESTS, falling back to the shared quest marker sprite.
    void Heading(RectTransform page, string text)
    {
        // COLLECTIONS uses size 36 and any other heading uses 30, and both are tilted 3 degrees.
        var title = Label(page, text, text == "COLLECTIONS" ? 36 : 30, new Vector2(390, 58), new Vector2(0, 312), true); title.rectTransform.localRotation = Quaternion.Euler(0, 0, 3);
        // Searches the whole guide for a QUESTS label that has an Underline child and borrows that
        // child's sprite.
        var quests = guide.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => t.text == "QUESTS" && t.transform.Find("Underline") != null);
        var highlight = quests != null ? quests.transform.Find("Underline").GetComponent<Image>() : null;
        var line = Rect("Underline", title.transform, new Vector2(text == "COLLECTIONS" ? 253 : 286, 5), new Vector2(0, -24)).gameObject.AddComponent<Image>();
        line.sprite = highlight != null ? highlight.sprite : PauseNoteStyle.SelectedQuestMarkerSprite;
        line.color = new Color(Ink.r, Ink.g, Ink.b, 0.5f); line.raycastTarget = false;
    }
    void BuildSlot(RectTransform page, int index)
    {
        // Two columns at x = ±101 and three rows, using integer division. Indices 0 and 1 go to y
        // = 142, indices 2 and 3 to -22, and indices 4 and 5 to -186.
        var root = Rect("Specimen slot", page, new Vector2(182, 150), new Vector2(index % 2 == 0 ? -101 : 101, 142 - (index / 2 * 164)));
        // The glow is the only raycast target and the button's target graphic, and Update drives
        // its alpha every frame.
        var glow = Surface("Reveal glow", root, root.sizeDelta, Vector2.zero); glow.raycastTarget = true;
        var cutLine = Rect("Sticker cut outline", root, root.sizeDelta - Vector2.one * 6, default).gameObject.AddComponent<GuidebookStickerOutline>();
        cutLine.color = new Color32(181, 146, 102, 215); cutLine.raycastTarget = false;
        var button = root.gameObject.AddComponent<Button>(); button.targetGraphic = glow; button.transition = Selectable.Transition.None;
        var tapeHolder = Rect("Name tape", root, new Vector2(178, 34), new Vector2(0, 59)); var tapeImage = tapeHolder.gameObject.AddComponent<Image>();
        tapeImage.sprite = tape; tapeImage.color = new Color32(255, 244, 220, 200); tapeImage.raycastTarget = false; tapeImage.rectTransform.localRotation = Quaternion.Euler(0, 0, index % 2 == 0 ? -3 : 3);
        var slot = new Slot { root = root, glow = glow, tape = tapeImage, button = button, cutLine = cutLine,
            name = Label(tapeHolder.transform, "????", 20, new Vector2(164, 31), Vector2.zero, true), number = Label(root, "", 13, new Vector2(35, 20), new Vector2(-70, -61)),
            hint = Label(root, "", 14, new Vector2(135, 20), new Vector2(13, -61)), art = Rect("Specimen artwork", root, Vector2.one * ArtworkSize, new Vector2(0, -8)) };
        // Slots take no part in Unity's navigation; this page moves focus itself.
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        slot.focusMarker = Rect("Entry focus", root, root.sizeDelta, default);
        // Corner marks at the slot's four corners.
        foreach (int signX in new[] { -1, 1 }) foreach (int signY in new[] { -1, 1 })
            foreach (var mark in new[] { Rect("Corner horizontal", slot.focusMarker, new Vector2(18, 2), new Vector2(signX * 81, signY * 72)),
                Rect("Corner vertical", slot.focusMarker, new Vector2(2, 12), new Vector2(signX * 89, signY * 67)) })
            { var markImage = mark.gameObject.AddComponent<Image>(); markImage.color = new Color(Ink.r, Ink.g, Ink.b, .8f); markImage.raycastTarget = false; }
        slot.focusMarker.gameObject.SetActive(false);
        // Moves the cut outline to the last sibling of the slot's children at build time.
        // PopulateArt adds its art under `art`, not `root`, so later art does not change this
        // order.
        cutLine.transform.SetAsLastSibling();
        // Converts the clicked entry's index in `visible` into a cell offset within the current
        // spread. This moves keyboard focus to the clicked slot before it opens.
        button.onClick.AddListener(() => { if (!CanInteract) return; focused = visible.IndexOf(slot.entry) - spread * PerSpread; buttonsFocused = false; RefreshFocus(); OpenSticker(slot); });
        slots.Add(slot);
    }
    /// <summary>
    /// Cancels peels and jumps to the first spread, with button focus on the chosen tab.
    /// </summary>
    public void SetFilter(CollectionFilter value) { CancelPeels(); filter = value; spread = focused = 0; buttonsFocused = true; focusedControl = (int)value; Refresh(); }
    /// <summary>
    /// Wraps around the ends. For example, with 3 spreads, turning back from spread 0 gives (0 - 1
    /// + 3) % 3 = 2.
    /// </summary>
    public void Turn(int direction) { CancelPeels(); spread = (spread + direction + SpreadCount) % SpreadCount; focused = 0; Refresh(); }
    // Gamepad support. Navigate covers every specimen, so a spread change lands
    // on its first or last cell instead of silently losing half of the book.
    public void Navigate(int direction)
    {
        // Any nonzero direction moves exactly one cell.
        if (direction == 0 || visible.Count == 0) return;
        buttonsFocused = false; direction = direction > 0 ? 1 : -1;
        // Counts the cells filled on this spread. For example, with 15 visible entries on spread
        // 1, count is 3.
        int count = Mathf.Min(PerSpread, visible.Count - spread * PerSpread);
        int next = focused + direction;
        // Turn already resets focus to 0 and refreshes, so stepping forward past the last cell
        // just returns.
        if (next >= count) { Turn(1); return; }
        else if (next < 0) { Turn(-1); focused = Mathf.Min(PerSpread, visible.Count - spread * PerSpread) - 1; }
        else focused = next;
        RefreshFocus();
    }
    public void NavigateButtons(int direction)
    {
        if (direction == 0 || controls.Count == 0) return;
        // Coming from a slot, button navigation starts from the active filter tab.
        int current = buttonsFocused ? focusedControl : (int)filter;
        // For example, with six controls and current 0, a step back gives (0 - 1 + 6) % 6 = 5,
        // which is NEXT.
        focusedControl = (current + (direction > 0 ? 1 : -1) + controls.Count) % controls.Count;
        buttonsFocused = true; RefreshFocus();
    }
    public void SelectFocused()
    {
        if (!CanInteract) return;
        // Invoking onClick runs the control's action listener and its focus listener from
        // RegisterControl.
        if (buttonsFocused) { if (focusedControl >= 0 && focusedControl < controls.Count) controls[focusedControl].onClick.Invoke(); return; }
        int index = spread * PerSpread + focused;
        // Only an active slot that shows the focused entry is opened.
        if (index >= 0 && index < visible.Count) { var target = slots.FirstOrDefault(s => s.entry == visible[index] && s.root.gameObject.activeSelf); if (target != null) OpenSticker(target); }
    }
    void Refresh()
    {
        // All keeps every entry, and the other filters keep entries whose `bug` flag matches Bugs.
        visible.Clear(); visible.AddRange(entries.Where(e => filter == CollectionFilter.All || e.bug == (filter == CollectionFilter.Bugs)));
        spread = Mathf.Clamp(spread, 0, SpreadCount - 1); int count = Mathf.Min(PerSpread, visible.Count - spread * PerSpread);
        // The left page takes the larger half of the spread. For example, 7 entries give halfCount
        // 4, so the left page shows items 0 to 3 and right slots 6 to 8 show items 4 to 6.
        int halfCount = (count + 1) / 2;
        for (int i = 0; i < tabs.Count; i++) tabs[i].color = i == (int)filter ? new Color32(223, 175, 80, 255) : new Color32(207, 191, 155, 255);
        for (int i = 0; i < slots.Count; i++)
        {
            // Right-page slot i shows item halfCount + i - 6, and it is active only while that
            // item is below count.
            var slot = slots[i]; int item = i < PerPage ? i : halfCount + i - PerPage; bool activeSlot = i < PerPage ? i < halfCount : item < count; int index = spread * PerSpread + item;
            slot.root.gameObject.SetActive(activeSlot);
            if (!activeSlot) { slot.entry = null; continue; }
            // The number is the entry's place in the full list, so it stays the same under any
            // filter.
            slot.entry = visible[index]; slot.peeling = false; slot.number.text = (entries.IndexOf(slot.entry) + 1).ToString("00");
            PopulateArt(slot); RefreshSlot(slot);
        }
        // Caught is counted over `visible` only. On spread 1 of 2, the pages read PAGE 3 / 4 and
        // PAGE 4 / 4.
        for (int i = 0; i < counters.Count; i++) counters[i].text = $"{visible.Count(e => e.Caught)} / {visible.Count} CAUGHT   ·   PAGE {spread * 2 + i + 1} / {SpreadCount * 2}";
        // Keeps focus on a filled cell; an empty spread clamps it to 0.
        focused = Mathf.Clamp(focused, 0, Mathf.Max(0, count - 1)); RefreshFocus();
    }
    void PopulateArt(Slot slot)
    {
        // Rebuilds art only when the slot now shows a different entry, or when its art objects are
        // missing.
        if (ReferenceEquals(slot.renderedEntry, slot.entry) && slot.colorArt != null && slot.sticker != null) return;
        // Each species' cut outline is built once and reused afterwards.
        if (slot.entry.outline == null)
            slot.entry.outline = slot.cutLine.SetArtwork(slot.entry.parts.Select(p => p.sprite).ToArray(),
                slot.entry.parts.Select(p => p.matrix).ToArray(), slot.art.anchoredPosition);
        else slot.cutLine.SetArtwork(slot.entry.outline);
        slot.renderedEntry = slot.entry;
        // Destroy is deferred to the end of the frame, so the old children are hidden first to
        // keep them out of this frame.
        foreach (Transform child in slot.art) child.gameObject.SetActive(false);
        // Walks backwards so that destroying children while editing cannot shift the indices still
        // to visit.
        for (int i = slot.art.childCount - 1; i >= 0; i--) { var child = slot.art.GetChild(i).gameObject; if (Application.isPlaying) Destroy(child); else DestroyImmediate(child); }
        slot.colorArt = Rect("Revealed specimen", slot.art, slot.art.sizeDelta).gameObject;
        slot.sticker = Rect("Silhouette sticker", slot.art, slot.art.sizeDelta).gameObject;
        foreach (var part in slot.entry.parts) { DrawPart(slot.colorArt.transform, part, false); DrawPart(slot.sticker.transform, part, true); }
        // One sheen-only overlay per part, played while the slot has focus.
        var sheenHolder = Rect("Selection sheen", slot.art, slot.art.sizeDelta);
        // Each sheen overlay shares its part's sprite and matrix, so it lines up exactly over the
        // artwork.
        slot.sheen = new GuidebookSpecimenGraphic[slot.entry.parts.Count];
        for (int i = 0; i < slot.sheen.Length; i++)
        {
            var part = slot.entry.parts[i];
            var graphic = Rect("Sheen", sheenHolder, Vector2.one * ArtworkSize).gameObject.AddComponent<GuidebookSpecimenGraphic>();
            graphic.artwork = part.sprite; graphic.artworkToPage = part.matrix; graphic.silhouette = true;
            graphic.sheenOnly = true; graphic.material = silhouetteMaterial;
            graphic.raycastTarget = false; graphic.StopSelectionSheen(); slot.sheen[i] = graphic;
        }
        // Clears `selected` so that RefreshFocus sees a change and starts the sheen on the new art
        // when the slot is focused.
        slot.selected = false;
        if (slot.entry.parts.Count == 0) { var muted = new Color32(183, 180, 170, 255); Label(slot.sticker.transform, "?", 60, slot.art.sizeDelta, Vector2.zero, true).color = muted; Label(slot.colorArt.transform, "?", 60, slot.art.sizeDelta, Vector2.zero, true).color = muted; }
    }
    /// <summary>
    /// Draws one part either in full colour or as a grey silhouette with the silhouette material. A
    /// null material uses the graphic's default.
    /// </summary>
    void DrawPart(Transform parent, Part part, bool silhouette)
    {
        var graphic = Rect(part.sprite.name, parent, Vector2.one * ArtworkSize).gameObject.AddComponent<GuidebookSpecimenGraphic>();
        graphic.artwork = part.sprite; graphic.artworkToPage = part.matrix; graphic.silhouette = silhouette;
        graphic.color = silhouette ? (Color)new Color32(185, 183, 176, 255) : Color.white;
        graphic.material = silhouette ? silhouetteMaterial : null; graphic.raycastTarget = false;
    }
    void RefreshSlot(Slot slot)
    {
        // A slot has three states. Not caught shows a grey silhouette and no hint; caught but not
        // revealed shows a gold sticker, a bright glow and TAP TO PEEL; revealed shows colour art,
        // the name and COLLECTED.
        bool revealed = slot.entry.Revealed, peelable = slot.entry.Caught && !revealed;
        // Update overwrites the glow alpha every frame while the page is active, so this value
        // holds only until the next frame.
        slot.glow.color = new Color(.91f, .66f, .22f, peelable ? .24f : .025f); slot.name.text = revealed ? slot.entry.DisplayName : "????";
        slot.colorArt.SetActive(revealed); slot.sticker.SetActive(!revealed);
        foreach (var graphic in slot.sticker.GetComponentsInChildren<GuidebookSpecimenGraphic>(true))
        {
            graphic.revealReady = peelable && !slot.peeling;
            graphic.color = peelable ? new Color32(239, 211, 139, 255) : new Color32(185, 183, 176, 255);
            graphic.SetVerticesDirty();
            // Resets a leftover peel unless a peel is running.
            if (!slot.peeling && graphic.peel != 0) { graphic.peel = 0; graphic.SetVerticesDirty(); }
        }
        RefreshTape(slot, slot.selected); slot.button.interactable = !slot.peeling;
        slot.hint.text = revealed ? "COLLECTED" : peelable ? "TAP TO PEEL" : "";
    }
    void Reveal(Slot slot)
    {
        if (!CanInteract || slot.peeling || slot.entry == null || !slot.entry.Caught || slot.entry.Revealed)
            return;

        // Stops if the reveal cannot be recorded. Otherwise the stored state changes before any
        // animation starts.
        if (!CollectionRevealProgress.Reveal(slot.entry.bug, slot.entry.id)) return;
        slot.peeling = true; slot.button.interactable = false; StartCoroutine(Peel(slot));
    }
    void OpenSticker(Slot slot)
    {
        if (!CanInteract || slot.entry == null || slot.peeling) return;
        // An unrevealed entry is peeled instead of opened. Reveal itself still requires the entry
        // to be caught.
        if (!slot.entry.Revealed) { Reveal(slot); return; }
        var manager = FishingManager.Instance;
        if (manager == null || manager.FishRevealMenu == null) return;
        var images = manager.FishRevealMenu.GetComponentsInChildren<Image>(true);
        var frame = images.FirstOrDefault(image => image.name == "BackCard");
        var rays = images.FirstOrDefault(image => image.name == "SunRays");
        // Borrows the BackCard and SunRays sprites from the fish reveal menu, and quietly does
        // nothing if either is absent.
        if (frame == null || rays == null) return;
        var present = GetComponent<CollectionStickerReveal>();
        // Adds one CollectionStickerReveal to this object and reuses it on later opens.
        if (present == null) present = gameObject.AddComponent<CollectionStickerReveal>();
        present.Show(frame.sprite, rays.sprite, parent =>
        {
            foreach (var part in slot.entry.parts) DrawPart(parent, part, false);
        }, slot.entry.DisplayName, font);
    }
    /// <summary>
    /// Shows the colour art under the sticker, then drives every sticker graphic's peel from 0 to 1
    /// over PeelDuration. It uses unscaled time, so the peel still runs when time scale is zero.
    /// </summary>
    IEnumerator Peel(Slot slot)
    {
        slot.colorArt.SetActive(true); slot.hint.text = "";
        var pieces = slot.sticker.GetComponentsInChildren<GuidebookSpecimenGraphic>();
        foreach (var graphic in pieces) graphic.revealReady = false;
        const float duration = PeelDuration;
        float elapsed = 0;
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            // SmoothStep eases both ends. For example, halfway through at 0.425 s, t = 0.5. An
            // overshooting final frame clamps t to 1 before the loop exits.
            float t = Mathf.SmoothStep(0, 1, elapsed / duration);
            foreach (var graphic in pieces) { graphic.peel = t; graphic.SetVerticesDirty(); }
            // With no sticker graphics, the sticker just shrinks to nothing instead.
            if (pieces.Length == 0) slot.sticker.transform.localScale = Vector3.one * (1 - t);
            yield return null;
        }
        // RefreshSlot then picks the final colour or sticker view from the stored reveal state.
        slot.peeling = false; RefreshSlot(slot);
    }
    void Update()
    {
        if (left == null) return;
        bool interactive = CanInteract;
        // Enables or disables input on both pages every frame to follow the guide's state.
        foreach (var page in new[] { left, right }) { var group = page.GetComponent<CanvasGroup>(); group.interactable = group.blocksRaycasts = interactive; }
        // Losing interactivity cancels any peel in progress.
        if (!interactive) CancelPeels();
        if (!left.gameObject.activeInHierarchy) return;
        // A peelable slot pulses its glow alpha between 0.16 and 0.29, with a period of 2π/3,
        // about 2.1 s. Other slots stay at 0.025, and the focused slot gets 0.05 more.
        for (int i = 0; i < slots.Count; i++) { var slot = slots[i]; if (slot.entry == null || !slot.root.gameObject.activeSelf) continue; float pulse = slot.entry.Caught && !slot.entry.Revealed ? .16f + .13f * (.5f + .5f * Mathf.Sin(Time.unscaledTime * 3)) : .025f; slot.glow.color = new Color(.91f, .66f, .22f, pulse); if (!buttonsFocused && visible.IndexOf(slot.entry) == spread * PerSpread + focused) slot.glow.color += new Color(0, 0, 0, .05f); }
    }
    /// <summary>
    /// Stops every coroutine, including all peels, and snaps each peeling slot to its current
    /// state. An already recorded reveal therefore shows as revealed.
    /// </summary>
    void CancelPeels()
    { StopAllCoroutines(); foreach (var slot in slots) if (slot.peeling) { slot.peeling = false; if (slot.entry != null && slot.sticker != null && slot.colorArt != null) RefreshSlot(slot); } }
    void OnDisable() => CancelPeels();
    void OnDestroy() { if (silhouetteMaterial == null) return; if (Application.isPlaying) Destroy(silhouetteMaterial); else DestroyImmediate(silhouetteMaterial); }
    /// <summary>
    /// The action listener is added before RegisterControl's focus listener, so the action runs
    /// first and focus then moves onto the button.
    /// </summary>
    void ActionButton(RectTransform page, string caption, Vector2 position, UnityAction action)
    { var image = Surface(caption, page, new Vector2(130, 34), position); image.color = new Color32(207, 191, 155, 255); Label(image.transform, caption, 18, image.rectTransform.sizeDelta, Vector2.zero, true); var button = image.gameObject.AddComponent<Button>(); button.targetGraphic = image; button.onClick.AddListener(() => { if (CanInteract) action(); }); RegisterControl(button); }
    /// <summary>
    /// Adds the button to `controls` under the next index. Unity navigation and transitions are
    /// turned off, and the button gets a hidden ink outline that RefreshFocus turns on.
    /// </summary>
    void RegisterControl(Button button)
    {
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        // Keep the paper-ticket actions readable on the page beside them
        // while still reacting to a controller D-pad selection.
        button.transition = Selectable.Transition.None;
        FocusOutline(((Selectable)button).targetGraphic.gameObject);
        // The captured index matches the button's position in `controls`, which is what
        // `focusedControl` refers to.
        int index = controls.Count; controls.Add(button);
        button.onClick.AddListener(() => { if (!CanInteract) return; buttonsFocused = true; focusedControl = index; RefreshFocus(); });
    }
    static Outline FocusOutline(GameObject target) { var outline = target.AddComponent<Outline>(); outline.effectColor = new Color(Ink.r, Ink.g, Ink.b, .9f); outline.effectDistance = new Vector2(2, -2); outline.useGraphicAlpha = false; outline.enabled = false; return outline; }
    /// <summary>
    /// A slot counts as focused only when buttons lack focus and the slot shows the entry at
    /// `spread * PerSpread + focused`.
    /// </summary>
    void RefreshFocus()
    {
        foreach (var slot in slots)
        {
            bool active = !buttonsFocused && slot.entry != null && slot.root.gameObject.activeSelf && visible.IndexOf(slot.entry) == spread * PerSpread + focused;
            // Focus is drawn by the cut line and the tape, while the corner marks stay hidden.
            slot.focusMarker.gameObject.SetActive(false); slot.cutLine.SetSelected(active);
            RefreshTape(slot, active);
            // The sheen plays once when a slot gains focus and stops when it loses it.
            if (active != slot.selected)
            {
                if (slot.sheen != null) foreach (var overlay in slot.sheen)
                {
                    if (overlay == null) continue;
                    if (active) overlay.PlaySelectionSheen(); else overlay.StopSelectionSheen();
                }
                slot.selected = active;
            }
        }
        // Only the focused control's outline is enabled, and none are while a slot has focus.
        for (int i = 0; i < controls.Count; i++) controls[i].targetGraphic.GetComponent<Outline>().enabled = buttonsFocused && focusedControl == i;
        // Focus on these pages is drawn by this component, so clear any
        // Unity selection that lies inside them.
        var eventSystem = EventSystem.current; var eventTarget = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
        // Any Unity selection that lies inside either page is cleared.
        if (eventTarget != null && ((left != null && eventTarget.transform.IsChildOf(left)) || (right != null && eventTarget.transform.IsChildOf(right)))) eventSystem.SetSelectedGameObject(null);
    }
    /// <summary>
    /// A focused slot gets darker tape, and other slots get pale tape.
    /// </summary>
    static void RefreshTape(Slot slot, bool selected) => slot.tape.color = selected ? new Color32(190, 161, 116, 230) : new Color32(255, 244, 220, 200);
    /// <summary>
    /// Makes a transparent sliced pill. Refresh tints the tabs and ActionButton tints the action
    /// buttons.
    /// </summary>
    Image Surface(string name, Transform parent, Vector2 size, Vector2 position)
    { var image = Rect(name, parent, size, position).gameObject.AddComponent<Image>(); image.sprite = pill; image.type = Image.Type.Sliced; image.color = Color.clear; return image; }
    /// <summary>
    /// Auto-sizing lets text shrink to 72% of the given size before it overflows.
    /// </summary>
    TMP_Text Label(Transform parent, string text, float size, Vector2 dimensions, Vector2 position, bool bold = false)
    { var label = Rect("Label", parent, dimensions, position).gameObject.AddComponent<TextMeshProUGUI>(); label.font = font; label.text = text; label.fontSize = size; label.color = Ink; label.enableAutoSizing = true; label.fontSizeMin = size * .72f; label.fontSizeMax = size; label.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal; label.alignment = TextAlignmentOptions.Center; label.raycastTarget = false; return label; }
    /// <summary>
    /// Anchors and pivot are centered, and the parent is set without keeping world position, so
    /// `position` is an offset from the parent's center.
    /// </summary>
    static RectTransform Rect(string name, Transform parent, Vector2 size, Vector2 position = default) { var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>(); rect.SetParent(parent, false); rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f); rect.sizeDelta = size; rect.anchoredPosition = position; return rect; }
    /// <summary>
    /// Caught and Revealed read CollectionRevealProgress on every access, so they stay current
    /// without a refresh step. A bug's display name adds its catch count, while a fish shows its
    /// name alone.
    /// </summary>
    sealed class Entry { public bool bug; public int id; public string name; public FishVarietiesManager fish; public BugData insect; public GuidebookStickerOutline.Artwork outline; public bool Caught => CollectionRevealProgress.IsCaught(bug, id); public bool Revealed => CollectionRevealProgress.IsRevealed(bug, id); public string DisplayName => bug ? $"{name} ×{FieldGuideProgress.BugCatchCount(id)}" : name; public readonly List<Part> parts = new List<Part>(); }
    /// <summary>
    /// `renderedEntry` records which entry the art was built for, and PopulateArt uses it to skip
    /// rebuilding.
    /// </summary>
    sealed class Slot { public Entry entry; public Entry renderedEntry; public RectTransform root, art; public GameObject colorArt, sticker; public Image glow, tape; public TMP_Text name, hint, number; public Button button; public RectTransform focusMarker; public GuidebookStickerOutline cutLine; public bool peeling, selected; public GuidebookSpecimenGraphic[] sheen; }
    /// <summary>
    /// `matrix` maps the sprite's local vertices into centered, fitted artwork space.
    /// </summary>
    struct Part { public Sprite sprite; public Matrix4x4 matrix; }
}
