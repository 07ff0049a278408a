/*
 * Styles the quest book footer, fits a panel between on-screen HUD elements, and tracks whether
 * each quest has been introduced to the player. QuestFooterPresentation reads the four footer
 * buttons from the FieldGuideNav on the same object and restyles them on each Apply call. It finds
 * its outlines, pointers, icons and labels by type or name and adds them only when absent, so
 * repeated calls reuse them. QuestHudLayout measures visible HUD and held-card graphics in the
 * panel's parent space, then resizes or scales the panel and moves it to fit. QuestIntroductions
 * reads and writes per-quest CardenSave flags, special-cases story quests, and uses those checks
 * for radio calls and for picking the next optional job.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Lays out the quest book footer: a back button and three filter buttons,
/// each with a rounded sliced background, an icon and a label.
/// </summary>
public sealed class QuestFooterPresentation : MonoBehaviour
{
    /// <summary>
    /// background is the unsliced source for the button fills and list marks; arrow, checkmark and
    /// circle are the icons for Back, Completed and Active.
    /// </summary>
    public Sprite background, arrow, circle, checkmark; public TMP_FontAsset font;
    static readonly string[] Labels = {"BACK","ACTIVE","ALL","COMPLETED"};
    /// <summary>
    /// Widths pairs with Labels by index; the widths total 362 and the three 8-unit gaps add 24, so
    /// the row spans 386 units.
    /// </summary>
    static readonly float[] Widths = {70, 92, 68, 132};
    static readonly Color Ink = new Color(.27f,.16f,.08f);
    /// <summary>
    /// Cache for the nine-slice sprite, plus the source sprite it was built from.
    /// </summary>
    Sprite slicedBackground, sourceBackground;

    // The source sprite can remain compact for direct pixel editing.  The
    // generated nine-slice version uses 96-pixel borders on every side.
    Sprite RoundedBackground()
    {
        // The cache is reused only while the background field still holds the same sprite;
        // assigning a different sprite builds a new sliced copy.
        if (slicedBackground != null && sourceBackground == background) return slicedBackground;
        sourceBackground = background;
        // Sprite.Create takes a normalized pivot, so the pixel pivot is divided by the rect size.
        slicedBackground = Sprite.Create(background.texture, background.rect,
            background.pivot / background.rect.size, background.pixelsPerUnit, 0, SpriteMeshType.FullRect, Vector4.one * 96);
        slicedBackground.name = "Quest footer rounded border";
        // DontSave keeps the runtime-only sprite out of saved scene data.
        slicedBackground.hideFlags = HideFlags.DontSave;
        return slicedBackground;
    }

    /// <summary>
    /// filter picks the highlighted filter button; when navigating is true, the button at index
    /// cursor gets the stronger outline.
    /// </summary>
    public void Apply(FieldGuideNav.QuestFilter filter, bool navigating, int cursor)
    {
        var owner = GetComponent<FieldGuideNav>();
        // Needs exactly one button per label; any other count leaves the footer untouched.
        if (owner == null || owner.questFooterButtons == null || owner.questFooterButtons.Count != Labels.Length) return;
        // Starting at -193, half of 386, centres the row: Back is centred at -158, then x moves to
        // -115 and ACTIVE is centred at -69.
        float x = -193;
        for (int i = 0; i < Labels.Length; i++)
        {
            var button = owner.questFooterButtons[i];
            if (button == null) continue;
            var rect = (RectTransform)button.transform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(.5f, .5f);
            rect.localScale = Vector3.one; rect.localRotation = Quaternion.identity;
            rect.sizeDelta = new Vector2(Widths[i], 44); rect.anchoredPosition = new Vector2(x + Widths[i] * .5f, -288); x += Widths[i] + 8;
            // All maps to index 2, Active to 1, and any other filter to 3 (COMPLETED); Back at
            // index 0 is never the active filter.
            bool active = i == (filter == FieldGuideNav.QuestFilter.All ? 2 : filter == FieldGuideNav.QuestFilter.Active ? 1 : 3);
            var image = button.GetComponent<Image>(); image.sprite = RoundedBackground(); image.type = Image.Type.Sliced;
            // Scales the 96-pixel borders against the image's pixels-per-unit, so they draw at a
            // fixed size whatever the sprite density; the Max guards against division by zero.
            image.pixelsPerUnitMultiplier = 96f / Mathf.Max(.001f, image.pixelsPerUnit * 10);
            image.preserveAspect = false; image.raycastTarget = true;
            image.color = i == 0 ? new Color(.72f,.34f,.22f) : active ? new Color(1,.73f,.27f) : new Color(.91f,.82f,.64f);
            var line = button.GetComponent<Outline>(); if (line == null) line = button.AddComponent<Outline>();
            line.effectColor = new Color(.33f,.21f,.12f, navigating && cursor == i ? 1 : .65f);
            line.effectDistance = Vector2.one * (navigating && cursor == i ? 2.1f : 1.4f);
            // Matches the exact type because Outline derives from Shadow, so a plain component
            // lookup could return the Outline added above.
            var shadow = System.Array.Find(button.GetComponents<Shadow>(), effect => effect.GetType() == typeof(Shadow))
                ?? button.AddComponent<Shadow>();
            shadow.effectColor = new Color(.2f,.13f,.07f,.23f); shadow.effectDistance = new Vector2(0,-2);

            var pointer = button.GetComponent<QuestFooterPointer>(); if (pointer == null) pointer = button.AddComponent<QuestFooterPointer>();
            // Rewritten on every call, so the pointer always carries the current owner and its
            // button index.
            pointer.owner = owner; pointer.index = i;
            var backgroundGrid = rect.Find("Background Grid (2)");
            if (backgroundGrid != null) backgroundGrid.gameObject.SetActive(false);
            var icon = ChildImage(rect, "Footer Icon"); icon.sprite = i == 0 ? arrow : i == 3 ? checkmark : circle;
            // The ALL button hides its icon and draws three list lines in its place.
            icon.gameObject.SetActive(i != 2);
            icon.color = i == 0 ? Color.white : Ink; icon.rectTransform.anchorMin = icon.rectTransform.anchorMax = new Vector2(0,.5f);
            icon.rectTransform.anchoredPosition = new Vector2(17,0); icon.rectTransform.sizeDelta = Vector2.one * (i == 0 ? 23 : 18); icon.preserveAspect = true;
            if (i == 1)
            {
                // The inner circle takes the button's fill colour, so the ACTIVE icon shows as a
                // ring.
                var center = ChildImage(icon.rectTransform, "Circle Center");
                center.sprite = circle;
                center.color = image.color;
                center.rectTransform.sizeDelta = Vector2.one * 11;
                center.rectTransform.anchoredPosition = Vector2.zero;
            }
            if (i == 2)
            {
                for (int row = 0; row < 3; row++)
                {
                    var mark = ChildImage(rect, "List Line " + row);
                    mark.sprite = background; mark.color = Ink;
                    mark.rectTransform.sizeDelta = new Vector2(16, 3);
                    mark.rectTransform.anchorMin = mark.rectTransform.anchorMax = new Vector2(0,.5f);
                    // Places the three lines at y = 5, 0 and -5, beside the other icons at x 17.
                    mark.rectTransform.anchoredPosition = new Vector2(17, 5 - row * 5);
                }
            }
            // The label is created only once; later calls restyle the existing child.
            var labelRect = rect.Find("Footer Label") as RectTransform;
            if (labelRect == null)
            {
                var label = new GameObject("Footer Label", typeof(RectTransform), typeof(TextMeshProUGUI));
                labelRect = (RectTransform)label.transform;
                labelRect.SetParent(rect, false);
            }
            labelRect.anchorMin = Vector2.zero; labelRect.anchorMax = Vector2.one;
            // The 31-unit left inset keeps the text clear of the icon centred at x 17.
            labelRect.offsetMin = new Vector2(31, 4); labelRect.offsetMax = new Vector2(-6, -4);
            var text = labelRect.GetComponent<TextMeshProUGUI>(); text.font = font; text.text = Labels[i];
            text.color = i == 0 ? new Color(1,.94f,.79f) : Ink; text.fontStyle = FontStyles.Bold;
            // Auto-sizing between 10 and 13 lets labels shrink to fit their buttons rather than
            // wrap or spill.
            text.alignment = TextAlignmentOptions.Midline; text.enableAutoSizing = true;
            text.fontSizeMin = 10; text.fontSizeMax = 13; text.fontSize = 13; text.textWrappingMode = TextWrappingModes.NoWrap; text.raycastTarget = false;
        }
    }

    /// <summary>
    /// Returns the named child's Image, creating it if absent, with raycasts off and anchors and
    /// pivot reset to centre; callers then set their own anchors.
    /// </summary>
    static Image ChildImage(RectTransform parent, string name)
    {
        var child = parent.Find(name);
        if (child == null) { var g = new GameObject(name, typeof(RectTransform), typeof(Image)); child = g.transform; child.SetParent(parent, false); }
        var image = child.GetComponent<Image>(); image.raycastTarget = false; var r = image.rectTransform;
        r.anchorMin = r.anchorMax = r.pivot = new Vector2(.5f,.5f); return image;
    }
}
public static class QuestHudLayout
{
    public const float Gap = 16;
    /// <summary>
    /// Shared scratch buffers, reused on each call to avoid allocations, so calls must not overlap.
    /// </summary>
    static readonly Vector3[] corners = new Vector3[4];
    static readonly System.Collections.Generic.List<UnityEngine.UI.Graphic> graphics = new System.Collections.Generic.List<UnityEngine.UI.Graphic>();

    // Fits the panel below the right HUD and above the held card, when visible.
    public static void Fit(RectTransform panel, RectTransform tape, float preferredHeight, bool scrollable)
    {
        if (panel == null || !(panel.parent is RectTransform parent)) return;
        // Default limits are the parent's top and bottom edges inset by Gap.
        var top = parent.rect.yMax - Gap; var bottom = parent.rect.yMin + Gap;
        var targetCamera = CanvasCamera(panel.GetComponentInParent<Canvas>());
        var hud = HUDLogic.Instance;
        if (hud != null && TryVisibleBounds(hud.RightHUD, parent, targetCamera, out var menu))
            top = Mathf.Min(top, menu.min.y - Gap);
        // With a HUD instance its held card is measured; otherwise the card menu from
        // systemManager, if any, is used.
        if (TryVisibleBounds(hud ? hud.HeldCard : systemManager.Instance?.heldCardMenu?.gameObject,
            parent, targetCamera, out var card))
            bottom = Mathf.Max(bottom, card.max.y + Gap);
        FitBetween(panel, tape, preferredHeight, top, bottom, scrollable);
    }

    /// <summary>
    /// top and bottom are in the parent's local space. The panel and the optional tape are measured
    /// together, and ownTop is the height the tape adds beyond the panel.
    /// </summary>
    public static void FitBetween(RectTransform panel, RectTransform tape, float preferredHeight, float top, float bottom, bool scrollable)
    {
        if (!(panel.parent is RectTransform parent)) return;
        Bounds SceneBounds()
        {
            var value = RectBounds(panel, parent); if (tape != null) value.Encapsulate(RectBounds(tape, parent)); return value;
        }
        var panelBounds = RectBounds(panel, parent);
        var bounds = SceneBounds();
        float ownTop = bounds.size.y - panelBounds.size.y;
        // Converts parent-space height to the panel's own units, for example 200 parent units over
        // a 400-unit rect gives 0.5.
        float panelScale = panel.rect.height > .01f ? panelBounds.size.y / panel.rect.height : 1;
        if (scrollable)
        {
            // Example: top 300, bottom -200, ownTop 20, scale 0.5 gives (500 - 20) / 0.5 = 960,
            // capped by preferredHeight and never below 46.
            float height = Mathf.Min(preferredHeight, Mathf.Max(46, (top - bottom - ownTop) / Mathf.Max(.01f,panelScale)));
            panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            bounds = SceneBounds();
        }
        else if (bounds.size.y > top - bottom && bounds.size.y > .01f)
        {
            // Only shrinks: a 600-tall group in a 480 span is scaled by 0.8; Clamp01 prevents
            // growth.
            panel.localScale *= Mathf.Clamp01((top - bottom) / bounds.size.y); bounds = SceneBounds();
        }
        // Shifts vertically so the group's top lands on top; the bottom limit acts only through
        // the sizing above.
        panel.anchoredPosition += new Vector2(0, top - bounds.max.y);
    }

    /// <summary>
    /// Screen-space overlay canvases need a null camera in RectTransformUtility conversions.
    /// </summary>
    static Camera CanvasCamera(Canvas canvas) => canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
    /// <summary>
    /// Axis-aligned box around the rect's four world corners in relativeTo's local space, so
    /// rotation and scale are included.
    /// </summary>
    static Bounds RectBounds(RectTransform rect, RectTransform relativeTo)
    {
        rect.GetWorldCorners(corners);
        var b = new Bounds(relativeTo.InverseTransformPoint(corners[0]), Vector3.zero);
        for (int i = 1; i < corners.Length; i++) b.Encapsulate(relativeTo.InverseTransformPoint(corners[i]));
        return b;
    }

    // A concealed parent can still carry out-of-range local coordinates, so
    // only graphics currently visible through their canvas can influence fit.
    static bool TryVisibleBounds(GameObject source, RectTransform parent, Camera targetCamera, out Bounds bounds)
    {
        bounds = default;
        if (source == null || !source.activeInHierarchy) return false;
        source.GetComponentsInChildren(false, graphics);
        bool found = false;
        foreach (var graphic in graphics)
        {
            // Inactive graphics and those nearly transparent by their own or inherited alpha are
            // ignored.
            if (!graphic.isActiveAndEnabled || graphic.color.a <= .01f || graphic.canvasRenderer.GetInheritedAlpha() <= .01f) continue;
            var canvasCamera = CanvasCamera(graphic.canvas);
            graphic.rectTransform.GetWorldCorners(corners);
            foreach (var corner in corners)
            {
                Vector2 screen = RectTransformUtility.WorldToScreenPoint(canvasCamera, corner);
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screen, targetCamera, out var point)) continue;
                if (!found) { bounds = new Bounds(point, Vector3.zero); found = true; }
                else bounds.Encapsulate(point);
            }
        }
        return found && bounds.max.x > parent.rect.xMin && bounds.min.x < parent.rect.xMax
            && bounds.max.y > parent.rect.yMin && bounds.min.y < parent.rect.yMax;
    }
}
// First-inspection authority, kept outside Quest itself.
public static class QuestIntroductions
{
    /// <summary>
    /// Keys are built from RewardId, so quests sharing a RewardId share one flag.
    /// </summary>
    public const string Prefix = "Quest.Introduced.v1.";

    /// <summary>
    /// Stores the flag unless save writes are suspended, in which case the call does nothing.
    /// </summary>
    public static void Record(QuestSO quest) { if (quest != null && !CardenSave.WritesSuspended) CardenSave.SetInt(Prefix + quest.RewardId, 1); }

    public static bool WasIntroduced(QuestSO quest)
    {
        if (quest == null) return false;
        // A recorded flag or a completed quest always counts, before any story-specific rule.
        if (CardenSave.GetInt(Prefix + quest.RewardId, 0) != 0 || QuestManager.HasCompletedQuest(quest)) return true;
        // The six IslandJourney quests each map to their own story condition; indexes 4 and 5 both
        // fall to the table-gift key.
        for (int i = 0; i < 6; i++)
            if (quest == Resources.Load<QuestSO>("IslandJourney/Quest" + i)) return i switch
            {
                0 => TutorialResumeProgress.Phase == 2, 1=>BoatMerchantSales.HasThankedPlayer,
                2=>GuidedIslandProgression.CaptainTransitionSeen,
                3=>CardenSave.GetInt("Story.Cecil.HQTerminalUnlocked") != 0,
                _=>CardenSave.GetInt("IslandJourney.v1.TableGift") != 0 };
        if (quest == CecilEveningOuting.Quest)
            return CardenSave.GetInt("Cecil.EveningOuting.v1.FishingCall") != 0 || CecilEveningOuting.Stage >= 2;
        // A request alert at completion or the Resources-only manual inspection form.
        if (quest == BridgeSurveyQuest.Quest ||
            quest == Resources.Load<QuestSO>("IslandJourney/RequiredActivities")) return false;
        // Demo jobs count only once their own introduction has been recorded.
        var settings=CardenEarningContent.Settings; if(settings!=null&&settings.demoJobs!=null&&System.Array.IndexOf(settings.demoJobs,quest)>=0) return false;
        // Any other quest counts only when its unlock-progress value is exactly 1.
        return CardenSave.GetInt(QuestUnlockProgress.Key(quest), 0) == 1;
    }

    // Alerts are facts the player has selected from radio, so they define a stable
    // boundary.
    public static void RadioConnected(string id, bool homeCall)
    {
        // Fishing invitations and main-card guidance calls are handled first and return early,
        // before the presence check can skip them.
        if (id == "Cecil.EveningOuting.Fishing") { CecilEveningOuting.ReceiveInvitation(); return; }
        if (CecilMainCardGuidance.IsCall(id)) { CecilMainCardGuidance.Introduce(id); return; }
        if (CecilVisits.ControlsPresence) return;
        // Radio choices for a guided step introduce that step.
        if (homeCall || CecilMorningCheckIn.IsCall(id) || GuidedIslandProgression.IsHelpCall(id))
            GuidedIslandProgression.IntroduceCurrentStep();
    }

    // Optional work opens only in the second tutorial phase, before the ending.
    public static QuestSO NextOptionalJob()
    {
        // Returns the first demo job, in array order, that is not yet introduced and whose feature
        // is available; null if none.
        var settings = CardenEarningContent.Settings;
        if (settings == null || settings.demoJobs == null || TutorialResumeProgress.Phase != 2 ||
            GuidedIslandProgression.EndingReached) return null;
        // Combines saved explanation bits with those the live dialogue manager has learned; with
        // no manager it adds nothing.
        int learned=CardenSave.GetInt("Tutorial.Explanations.v1")|(TutorialDialogueManager.Instance?.LearnedMask??0);
        int widgets=WidgetUnlockProgress.Mask(TutorialDialogueManager.Instance?.CecilDialogueData);
        foreach (var quest in settings.demoJobs)
            if (quest != null && !WasIntroduced(quest) && QuestUnlockProgress.FeatureAvailable(quest, true, learned, widgets)) return quest;
        return null;
    }
}
