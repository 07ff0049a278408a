/*
 * Places live control icons inside a TMP label's wrapped text. A caller calls Begin with the
 * label, then Action or Wheel for each prompt, and splices each returned rich-text snippet into
 * the label's text. Each snippet reserves a fixed-width, invisible slot behind a numbered link.
 * Refresh lays out the label, finds each link's first character and centers a pooled Image child
 * on it. That child shows a controller sprite, a sliced keycap with key text, or the
 * HQItemPillMouseGlyph outline. Refresh can be called repeatedly: it skips work unless the text,
 * the rect size, TMP properties or the prompt list have changed.
 */
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

// Draws actual control icons inside an arbitrary TMP label. The atlas icons are separate
// non-destructive UI children, but their positions come from TMP's own wrapped characters.
public sealed class HQItemPillGlyphs : MonoBehaviour
{
    /// <summary>
    /// Loaded from Resources on the first Action call and kept afterwards.
    /// </summary>
    ControlPromptIcons icons;
    Sprite keycap;
    TMP_Text label;
    /// <summary>
    /// lastText and lastSize decide whether layout must be redone; lastPrompts holds a hash of the
    /// prompt list from the last applied Refresh.
    /// </summary>
    string lastText;
    Vector2 lastSize;
    int lastPrompts;

    struct Prompt
    {
        public Sprite sprite;
        public string key;
        public float width;
        public bool mouse;
    }

    /// <summary>
    /// A prompt's index here is the number in its link id "item-glyph-N". The images pool only
    /// grows; entries past the current prompt count are hidden.
    /// </summary>
    readonly List<Prompt> prompts = new List<Prompt>();
    readonly List<Image> images = new List<Image>();

    /// <summary>
    /// Clears the prompts but keeps the pooled images, so link ids restart at 0 and reuse the same
    /// children.
    /// </summary>
    public void Begin(TMP_Text text)
    {
        label = text;
        prompts.Clear();
    }

    public string Action(string name, bool controller)
    {
        // If the manager or its actions are missing, the action is null and the prompt reads
        // "Unbound".
        var action = ActionMapManager.Instance?.RuntimeActions?.FindAction($"HomeEditorMap/{name}");
        return Action(action, controller, ControlBindingSettings.ControllerProfile);
    }

    public string Action(InputAction action, bool controller, string profile)
    {
        if (icons == null)
            icons = Resources.Load<ControlPromptIcons>("UI/ControlPromptIcons");
        // Prefer the keyboard half of the editor pair so the standalone E/Q catch-all Camera
        // Locks pill never composes into a useless [E][Q]/[Home][End] gesture in the rail.
        int index = action != null ? LiveControlPrompt.FindBinding(action, controller) : -1;
        // For keyboard, the first non-composite keyboard binding replaces the index from
        // FindBinding. Navigate is exempt because its text comes from the keyboard hint instead.
        if (!controller && action != null && action.name != "Navigate")
            for (int i = 0; i < action.bindings.Count; i++)
                if (!action.bindings[i].isPartOfComposite &&
                    (action.bindings[i].effectivePath?.StartsWith("<Keyboard>/") ?? false))
                {
                    index = i;
                    break;
                }

        string path = index < 0 ? null : action.bindings[index].effectivePath;
        // Only controller prompts get an atlas sprite; keyboard prompts always fall back to a text
        // keycap.
        var icon = controller && icons != null
            ? icons.Find(ControlPromptIcons.IconName(path, profile)) : null;
        var text = action?.name == "Navigate" && !controller
            ? DemoKeyboardInput.Hint("Navigate", "").Trim()
            : path != null ? ControlPromptIcons.DisplayName(path, profile)
                                       : "Unbound";
        return Add(new Prompt
        {
            sprite = icon,
            key = text,
            width = icon != null ? 34 : Mathf.Clamp(20 + text.Length * 11, 38, 112),
            mouse = path?.StartsWith("<Mouse>/") ?? false
        });
    }

    public string Wheel()
    {
        // Has no sprite and no bound path; it always draws the mouse outline.
        return Add(new Prompt { mouse = true, key = "Wheel", width = 34 });
    }

    string Add(Prompt prompt)
    {
        int index = prompts.Count;
        prompts.Add(prompt);
        // An alpha-zero "O" inside mspace makes TMP reserve exactly the prompt width as one
        // character that wraps as a unit. InvariantCulture keeps a '.' decimal separator inside
        // the tag.
        return $"<link=\"item-glyph-{index}\">" +
               $"<mspace={prompt.width.ToString(CultureInfo.InvariantCulture)}><alpha=#00>O<alpha=#FF></mspace>" +
               "</link><space=10>";
    }

    // ForceMeshUpdate publishes linkInfo before the glyphs are positioned from it.
    public void Refresh()
    {
        if (label == null) return;
        // Hash of every prompt field. A change here alone reapplies sprites and text without
        // another mesh update.
        int summary = 17;
        foreach (var p in prompts)
        {
            summary = unchecked(summary * 31 +
                                (p.sprite != null ? p.sprite.GetEntityId().GetHashCode() : 0));
            summary = unchecked(summary * 31 +
                                (p.key?.GetHashCode() ?? 0) + p.width.GetHashCode() + p.mouse.GetHashCode());
        }
        // havePropertiesChanged catches font or style edits that move characters while the text
        // stays the same.
        bool geometry = label.text != lastText || lastSize != label.rectTransform.rect.size ||
                        label.havePropertiesChanged;
        if (!geometry && lastPrompts == summary) return;
        lastPrompts = summary;
        if (geometry)
        {
            label.ForceMeshUpdate(true);
            lastText = label.text;
            lastSize = label.rectTransform.rect.size;
        }
        if (keycap == null)
            keycap = Resources.Load<Sprite>("UI/HomeEditorControlPill");
        for (int i = 0; i < prompts.Count; i++)
        {
            // The loop adds at most one pooled child per index, so images.Count never exceeds the
            // largest prompt count seen.
            if (i == images.Count)
            {
                // Child layout: the Image root, a stretched "Key" text inset 5 by 2, and a
                // stretched "Mouse" outline. The lookup by the name "Mouse" further down depends
                // on that name.
                var go = new GameObject($"Inline control glyph {i}",
                                         typeof(RectTransform), typeof(Image));
                go.transform.SetParent(label.transform, false);
                var image = go.GetComponent<Image>();
                image.raycastTarget = false;
                images.Add(image);
                var keyLabel = new GameObject("Key",
                    typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
                keyLabel.transform.SetParent(go.transform, false);
                // The font is copied only when the child is created.
                keyLabel.font = label.font;
                keyLabel.color = Color.black;
                keyLabel.alignment = TextAlignmentOptions.Center;
                keyLabel.enableAutoSizing = true;
                keyLabel.fontSizeMin = 12;
                keyLabel.fontSizeMax = 24;
                keyLabel.textWrappingMode = TextWrappingModes.NoWrap;
                keyLabel.raycastTarget = false;
                keyLabel.rectTransform.anchorMin = Vector2.zero;
                keyLabel.rectTransform.anchorMax = Vector2.one;
                keyLabel.rectTransform.offsetMin = new Vector2(5, 2);
                keyLabel.rectTransform.offsetMax = new Vector2(-5, -2);
                // Drawn (not baked) so it's a first-class flipbook sprite at every camera
                // distance, and inline so it pushes the offer's first letter out of the way
                // of the floating pip instead of overlapping it.
                var mouse = new GameObject("Mouse", typeof(RectTransform),
                    typeof(CanvasRenderer), typeof(HQItemPillMouseGlyph));
                mouse.transform.SetParent(go.transform, false);
                mouse.GetComponent<HQItemPillMouseGlyph>().raycastTarget = false;
                var plate = (RectTransform)mouse.transform;
                plate.anchorMin = Vector2.zero;
                plate.anchorMax = Vector2.one;
                plate.offsetMin = plate.offsetMax = Vector2.zero;
            }
            var glyph = images[i];
            var prompt = prompts[i];
            bool visible = false;
            // A prompt whose link is absent from the laid-out text, for example because its
            // snippet was not spliced in, stays hidden.
            for (int link = 0; link < label.textInfo.linkCount; link++)
            {
                var info = label.textInfo.linkInfo[link];
                if (info.GetLinkID() != $"item-glyph-{i}") continue;
                // The link's first character is the invisible "O" slot.
                var character = label.textInfo.characterInfo[info.linkTextfirstCharacterIndex];
                glyph.rectTransform.anchorMin = glyph.rectTransform.anchorMax = Vector2.one * 0.5f;
                // Centers the glyph on that character's advance box. Character coordinates are
                // relative to the label's pivot, while centered anchors measure from the rect
                // center, so the center is subtracted. For example, with a bottom-left pivot and a
                // 200×40 rect, the center is (100, 20).
                glyph.rectTransform.anchoredPosition =
                    new Vector2((character.origin + character.xAdvance) * 0.5f,
                                (character.ascender + character.descender) * 0.5f) -
                    label.rectTransform.rect.center;
                // Leaves 2 units on each side inside the reserved slot; the height is fixed at 30.
                glyph.rectTransform.sizeDelta =
                    new Vector2(prompt.width - 4, 30);
                visible = true;
                break;
            }
            glyph.gameObject.SetActive(visible);
            // A controller sprite is drawn Simple with its aspect kept. The keycap is Sliced so it
            // stretches to any width. Mouse prompts make the Image clear so only the outline
            // shows.
            glyph.sprite = prompt.sprite != null ? prompt.sprite : keycap;
            glyph.type = prompt.sprite != null ? Image.Type.Simple : Image.Type.Sliced;
            glyph.preserveAspect = prompt.sprite != null;
            glyph.color = prompt.mouse ? Color.clear : Color.white;
            var keyText = glyph.GetComponentInChildren<TextMeshProUGUI>(true);
            keyText.text = prompt.key;
            keyText.gameObject.SetActive(prompt.sprite == null && !prompt.mouse);
            glyph.transform.Find("Mouse").gameObject.SetActive(prompt.mouse);
        }
        for (int i = prompts.Count; i < images.Count; i++)
            images[i].gameObject.SetActive(false);
    }
}

// Procedural Mouse/Scroll wireframe. Deliberately not baked into the prompt atlas: pixels for
// an arbitrary-width inline glyph would be a pixelated upscale of one fixed art width; a vector
// shape stays continuous at whatever width the pill is drawn at, and rides the same drag/follow
// animation as every other prompt mark during the Bow-to-Open flipbook. Same construction as
// MouseOutlinePromptIcon, scaled down to inline.
[RequireComponent(typeof(CanvasRenderer))]
public sealed class HQItemPillMouseGlyph : UnityEngine.UI.MaskableGraphic
{
    /// <summary>
    /// Builds a mouse outline from quads in the graphic's color. It draws a 40-segment elliptical
    /// ring 2 units thick, a crossbar above center, a line from the bar to the top, and a small
    /// wheel box.
    /// </summary>
    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        Rect r = GetPixelAdjustedRect();
        Vector2 c = r.center;
        // Box takes corner offsets from the rect center.
        void Box(float x1, float y1, float x2, float y2)
            => Quad(c + new Vector2(x1, y1), c + new Vector2(x2, y1),
                    c + new Vector2(x2, y2), c + new Vector2(x1, y2));
        // Emits two triangles sharing corner a, so corners must be given in order around the quad.
        void Quad(Vector2 a, Vector2 b, Vector2 z, Vector2 d)
        {
            int v = vh.currentVertCount;
            vh.AddVert(a, color, Vector2.zero);
            vh.AddVert(b, color, Vector2.zero);
            vh.AddVert(z, color, Vector2.zero);
            vh.AddVert(d, color, Vector2.zero);
            vh.AddTriangle(v, v + 1, v + 2);
            vh.AddTriangle(v, v + 2, v + 3);
        }
        // The horizontal radius is capped at 16: width 30 gives 11.4, while width 60 gives 22.8,
        // capped to 16. A height of 30 gives a vertical radius of 14.4.
        var mx = Mathf.Min(r.width * 0.38f, 16);
        var my = r.height * 0.48f;
        const int n = 40;
        for (int i = 0; i < n; i++)
        {
            // Each segment joins the outer ellipse to one inset by 2 on both radii.
            float a0 = i * Mathf.PI * 2 / n, a1 = (i + 1) * Mathf.PI * 2 / n;
            Quad(c + new Vector2(Mathf.Cos(a0) * mx, Mathf.Sin(a0) * my),
                 c + new Vector2(Mathf.Cos(a1) * mx, Mathf.Sin(a1) * my),
                 c + new Vector2(Mathf.Cos(a1) * (mx - 2), Mathf.Sin(a1) * (my - 2)),
                 c + new Vector2(Mathf.Cos(a0) * (mx - 2), Mathf.Sin(a0) * (my - 2)));
        }
        // The crossbar spans the ring's inner width from y 2 to 4. The line runs from the bar up
        // to just inside the ring, and the wheel sits at y 7..14.
        Box(-mx + 2, 2, mx - 2, 4);
        Box(-1, 4, 1, my - 2);
        Box(-3, 7, 3, 14);
    }
}
