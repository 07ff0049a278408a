// Stand-in for TMPro (TextMeshPro package): plain replacement so the game's scripts run without Unity.
// Text keeps its properties; a plain layout (glyphs 0.5 em wide, spaces 0.25, lines 1.2 em high, word wrap at the
// rect width, rich-text tags stripped, <link> and <size> honoured) fills textInfo, textBounds and the
// preferred sizes, so code that measures or walks characters gets consistent numbers. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, UpperCase = 16 }

    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4, Justified = 8, Flush = 16, Geometry = 32 }
    public enum VerticalAlignmentOptions { Top = 256, Middle = 512, Bottom = 1024, Baseline = 2048, Geometry = 4096, Capline = 8192 }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineGeoAligned = 4128,
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
    }

    public static class TMP_Settings
    {
        static TMP_FontAsset s_Default;
        /// <summary>
        /// On first use this stub makes an empty font asset with the default's name, instead of
        /// loading the one named in the TMP Settings asset as TextMesh Pro does.
        /// </summary>
        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (s_Default == null)
                {
                    s_Default = ScriptableObject.CreateInstance<TMP_FontAsset>();
                    s_Default.name = "LiberationSans SDF";
                }
                return s_Default;
            }
        }
    }

    public class FastAction<A>
    {
        readonly List<Action<A>> m_Delegates = new List<Action<A>>();
        public void Add(Action<A> rhs) { if (!m_Delegates.Contains(rhs)) m_Delegates.Add(rhs); }
        public void Remove(Action<A> rhs) => m_Delegates.Remove(rhs);
        public void Call(A a) { foreach (var d in m_Delegates.ToArray()) d(a); }
    }

    public static class TMPro_EventManager
    {
        public static readonly FastAction<UnityEngine.Object> TEXT_CHANGED_EVENT = new FastAction<UnityEngine.Object>();
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public int index;
        public int lineNumber;
        public bool isVisible;
        public float pointSize;
        public float origin, xAdvance, ascender, descender, baseLine;
        public Vector3 bottomLeft, topLeft, topRight, bottomRight;
        public Color32 color;
    }

    public struct TMP_LinkInfo
    {
        public int linkTextfirstCharacterIndex, linkTextLength;
        internal string linkID;
        public string GetLinkID() => linkID ?? string.Empty;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public int linkCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[8];
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
    }

    public abstract class TMP_Text : MaskableGraphic, ILayoutElement
    {
        [SerializeField] protected string m_text = string.Empty;
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected Material m_sharedMaterial;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected float m_fontSizeMin = 18f;
        [SerializeField] protected float m_fontSizeMax = 72f;
        [SerializeField] protected bool m_enableAutoSizing;
        [SerializeField] protected FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected Vector4 m_margin;
        [SerializeField] protected TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] protected TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        [SerializeField] protected float m_lineSpacing, m_paragraphSpacing;
        [SerializeField] protected bool m_isRichText = true;
        [SerializeField] protected float m_outlineWidth;
        [SerializeField] protected Color32 m_outlineColor = new Color32(0, 0, 0, 255);

        protected TMP_TextInfo m_textInfo;
        bool m_layoutDirty = true;
        Vector2 m_layoutRectSize;
        Bounds m_textBounds;

        public bool havePropertiesChanged { get; set; } = true;

        public virtual string text { get => m_text; set { if (m_text == value) return; m_text = value ?? string.Empty; MarkLayoutDirty(); } }
        public TMP_FontAsset font { get => m_fontAsset; set { if (m_fontAsset == value) return; m_fontAsset = value; MarkLayoutDirty(); } }
        public virtual Material fontSharedMaterial { get => m_sharedMaterial != null ? m_sharedMaterial : m_fontAsset != null ? m_fontAsset.material : null; set => m_sharedMaterial = value; }
        public override Material material { get => fontSharedMaterial; set => m_sharedMaterial = value; }
        public float fontSize { get => m_fontSize; set { if (m_fontSize == value) return; m_fontSize = value; MarkLayoutDirty(); } }
        public float fontSizeMin { get => m_fontSizeMin; set { m_fontSizeMin = value; MarkLayoutDirty(); } }
        public float fontSizeMax { get => m_fontSizeMax; set { m_fontSizeMax = value; MarkLayoutDirty(); } }
        public bool enableAutoSizing { get => m_enableAutoSizing; set { m_enableAutoSizing = value; MarkLayoutDirty(); } }
        public FontStyles fontStyle { get => m_fontStyle; set { m_fontStyle = value; MarkLayoutDirty(); } }
        public TextAlignmentOptions alignment { get => m_textAlignment; set { m_textAlignment = value; MarkLayoutDirty(); } }
        public HorizontalAlignmentOptions horizontalAlignment
        {
            get => (HorizontalAlignmentOptions)((int)m_textAlignment & 0xFF);
            set => alignment = (TextAlignmentOptions)(((int)m_textAlignment & 0xFF00) | (int)value);
        }
        public VerticalAlignmentOptions verticalAlignment
        {
            get => (VerticalAlignmentOptions)((int)m_textAlignment & 0xFF00);
            set => alignment = (TextAlignmentOptions)(((int)m_textAlignment & 0xFF) | (int)value);
        }
        public Vector4 margin { get => m_margin; set { m_margin = value; MarkLayoutDirty(); } }
        public TextOverflowModes overflowMode { get => m_overflowMode; set { m_overflowMode = value; MarkLayoutDirty(); } }
        public TextWrappingModes textWrappingMode { get => m_TextWrappingMode; set { m_TextWrappingMode = value; MarkLayoutDirty(); } }
        public float lineSpacing { get => m_lineSpacing; set { m_lineSpacing = value; MarkLayoutDirty(); } }
        public float paragraphSpacing { get => m_paragraphSpacing; set { m_paragraphSpacing = value; MarkLayoutDirty(); } }
        public bool overrideColorTags { get; set; }
        public bool enableVertexGradient { get; set; }
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        public bool richText { get => m_isRichText; set { m_isRichText = value; MarkLayoutDirty(); } }
        /// <summary>
        /// The outline width and colour are only stored here, while TextMesh Pro writes them into
        /// the font material's properties.
        /// </summary>
        public float outlineWidth { get => m_outlineWidth; set => m_outlineWidth = value; }
        public Color32 outlineColor { get => m_outlineColor; set => m_outlineColor = value; }

        public TMP_TextInfo textInfo { get { EnsureLayout(); return m_textInfo; } }
        public Bounds textBounds { get { EnsureLayout(); return m_textBounds; } }

        public float preferredWidth => GetPreferredValues(m_text, float.PositiveInfinity, float.PositiveInfinity).x;
        public float preferredHeight => GetPreferredValues(m_text, RectSize.x, float.PositiveInfinity).y;
        public virtual float minWidth => 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;

        public Vector2 GetPreferredValues() => GetPreferredValues(m_text, float.PositiveInfinity, float.PositiveInfinity);
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(m_text, width, height);
        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);
        /// <summary>The size the text takes when wrapped at width (margins included; no wrap in NoWrap mode).</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float inner = m_TextWrappingMode == TextWrappingModes.NoWrap ? float.PositiveInfinity : width - m_margin.x - m_margin.z;
            var r = Layout(text ?? string.Empty, m_enableAutoSizing ? m_fontSizeMax : m_fontSize, inner, null);
            return new Vector2(r.width + m_margin.x + m_margin.z, r.height + m_margin.y + m_margin.w);
        }

        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            if (!ignoreActiveState && !isActiveAndEnabled) return;
            m_layoutDirty = true;
            EnsureLayout();
            SetVerticesDirty();
            Rebuild(CanvasUpdate.PreRender);
            havePropertiesChanged = false;
        }

        protected void MarkLayoutDirty()
        {
            m_layoutDirty = true;
            havePropertiesChanged = true;
            SetVerticesDirty();
        }

        /// <summary>The canvas update (once a frame) rebuilds the mesh, which lays the text out.</summary>
        protected override void UpdateGeometry() { base.UpdateGeometry(); havePropertiesChanged = false; }

        protected override void OnEnable() { base.OnEnable(); MarkLayoutDirty(); }

        Vector2 RectSize => rectTransform != null ? rectTransform.rect.size : Vector2.zero;

        void EnsureLayout()
        {
            bool fresh = m_textInfo == null;
            if (fresh) m_textInfo = new TMP_TextInfo();
            Vector2 size = RectSize;
            if (!fresh && !m_layoutDirty && size == m_layoutRectSize) return;
            m_layoutDirty = false;
            m_layoutRectSize = size;
            Rect rect = rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
            float innerW = rect.width - m_margin.x - m_margin.z, innerH = rect.height - m_margin.y - m_margin.w;
            bool wrap = m_TextWrappingMode != TextWrappingModes.NoWrap;
            float pointSize = m_fontSize;
            if (m_enableAutoSizing)
            {
                // The largest size between min and max at which the text fits the rect (binary search).
                bool Fits(float s)
                {
                    var trial = Layout(m_text, s, wrap ? innerW : float.PositiveInfinity, null);
                    return trial.height <= innerH + 0.01f && (wrap || trial.width <= innerW + 0.01f);
                }
                float lo = m_fontSizeMin, hi = m_fontSizeMax;
                // With min 18 and max 72, if 72 does not fit, at most 12 halvings run until the
                // range is 0.05 or less, leaving the largest size tried that fits, or 18 if none
                // does; TextMesh Pro searches by its own steps.
                if (Fits(hi)) lo = hi;
                else for (int k = 0; k < 12 && hi - lo > 0.05f; k++) { float mid = (lo + hi) * 0.5f; if (Fits(mid)) lo = mid; else hi = mid; }
                pointSize = m_fontSize = lo;
            }
            var res = Layout(m_text, pointSize, wrap ? innerW : float.PositiveInfinity, m_textInfo);
            // Place the laid-out block in the rect by the alignment.
            var h = horizontalAlignment; var v = verticalAlignment;
            float top = rect.yMax - m_margin.y;
            // Capline is placed like Top and Baseline like Bottom, and everything else, Middle and
            // Geometry included, is centred; TextMesh Pro aligns to the font's capline and
            // baseline instead. With innerH 100 and a block 43.2 high, Bottom gives dy -56.8 and
            // Middle -28.4.
            float dy = v == VerticalAlignmentOptions.Top || v == VerticalAlignmentOptions.Capline ? 0f
                : v == VerticalAlignmentOptions.Bottom || v == VerticalAlignmentOptions.Baseline ? -(innerH - res.height)
                : -(innerH - res.height) * 0.5f;
            var ci = m_textInfo.characterInfo;
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue), max = new Vector3(float.MinValue, float.MinValue);
            bool any = false;
            float bottomLimit = rect.yMin + m_margin.w;
            for (int i = 0; i < m_textInfo.characterCount; i++)
            {
                float lineW = res.lineWidths[ci[i].lineNumber];
                // Justified, Flush and any other horizontal option fall back to left here, and
                // Geometry is centred like Center, whereas TextMesh Pro spreads justified lines
                // across the width.
                float dx = rect.xMin + m_margin.x + (h == HorizontalAlignmentOptions.Right ? innerW - lineW
                    : h == HorizontalAlignmentOptions.Center || h == HorizontalAlignmentOptions.Geometry ? (innerW - lineW) * 0.5f : 0f);
                var c = ci[i];
                c.origin += dx; c.xAdvance += dx;
                float oy = top + dy;
                c.ascender += oy; c.descender += oy; c.baseLine += oy;
                c.bottomLeft = new Vector3(c.origin, c.descender); c.topLeft = new Vector3(c.origin, c.ascender);
                c.topRight = new Vector3(c.xAdvance, c.ascender); c.bottomRight = new Vector3(c.xAdvance, c.descender);
                c.color = color;
                // Ellipsis, Masking and Truncate all only hide characters whose descender drops
                // below the bottom margin, and no ellipsis is inserted, unlike TextMesh Pro's
                // Ellipsis mode.
                if (m_overflowMode != TextOverflowModes.Overflow && c.descender < bottomLimit - 0.01f) c.isVisible = false;
                ci[i] = c;
                if (!c.isVisible) continue;
                any = true;
                min = Vector3.Min(min, c.bottomLeft); max = Vector3.Max(max, c.topRight);
            }
            m_textBounds = any ? new Bounds((min + max) * 0.5f, max - min) : new Bounds(Vector3.zero, Vector3.zero);
            TMPro_EventManager.TEXT_CHANGED_EVENT.Call(this);
        }

        struct LayoutResult { public float width, height; public List<float> lineWidths; }

        static readonly Regex s_Tag = new Regex(
            @"<(/?)(b|i|u|s|color|size|link|sprite|br|alpha|font|mark|sup|sub|align|cspace|indent|line-height|lowercase|uppercase|allcaps|smallcaps|margin|mspace|nobr|noparse|pos|rotate|space|style|voffset|width|material|gradient|#[0-9a-fA-F]{3,8})(=[^>]*)?( [^>]*)?>",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>Lays text out from (0, 0) downwards; fills info (when given) with characters relative to the top-left.</summary>
        LayoutResult Layout(string src, float pointSize, float maxWidth, TMP_TextInfo info)
        {
            var chars = new List<TMP_CharacterInfo>();
            var links = new List<TMP_LinkInfo>();
            float em = pointSize;
            float size = pointSize;
            bool upper = (m_fontStyle & FontStyles.UpperCase) != 0;
            int openLink = -1;
            src ??= string.Empty;
            for (int i = 0; i < src.Length; i++)
            {
                char ch = src[i];
                if (m_isRichText && ch == '<')
                {
                    var m = s_Tag.Match(src, i);
                    if (m.Success && m.Index == i)
                    {
                        string name = m.Groups[2].Value.ToLowerInvariant();
                        bool close = m.Groups[1].Value == "/";
                        string arg = m.Groups[3].Success && m.Groups[3].Length > 0 ? m.Groups[3].Value.Substring(1).Trim('"', '\'') : null;
                        // Of the recognised tags only br, size, uppercase/allcaps, sprite and link
                        // change the layout; the rest, bold and italic included, are stripped
                        // without effect, where TextMesh Pro applies them. A sprite becomes one
                        // box character a glyph wide.
                        if (name == "br") chars.Add(new TMP_CharacterInfo { character = '\n', index = i, pointSize = size });
                        else if (name == "size") size = close || arg == null ? em : ParseSize(arg, em);
                        else if (name == "uppercase" || name == "allcaps") upper = !close || (m_fontStyle & FontStyles.UpperCase) != 0;
                        else if (name == "sprite") chars.Add(new TMP_CharacterInfo { character = '\u25A1', index = i, pointSize = size, isVisible = true });
                        else if (name == "link" && !close)
                        {
                            links.Add(new TMP_LinkInfo
                            {
                                linkID = arg ?? string.Empty, linkTextfirstCharacterIndex = chars.Count,
                            });
                            openLink = links.Count - 1;
                        }
                        else if (name == "link" && close && openLink >= 0)
                        {
                            var l = links[openLink]; l.linkTextLength = chars.Count - l.linkTextfirstCharacterIndex; links[openLink] = l; openLink = -1;
                        }
                        i += m.Length - 1;
                        continue;
                    }
                }
                if (ch == '\r') continue;
                chars.Add(new TMP_CharacterInfo
                {
                    character = upper ? char.ToUpperInvariant(ch) : ch, index = i, pointSize = size,
                    isVisible = !char.IsWhiteSpace(ch) && !char.IsControl(ch),
                });
            }
            if (openLink >= 0) { var l = links[openLink]; l.linkTextLength = chars.Count - l.linkTextfirstCharacterIndex; links[openLink] = l; }

            // Break into lines: at newlines, and (when wrapping) after the last space that still fits.
            var lineWidths = new List<float>();
            var lineHeights = new List<float>();
            var paragraphEnds = new List<bool>();
            float x = 0f, lineMax = 0f, widest = 0f;
            int lineStart = 0, lastSpace = -1, line = 0;
            // Advances come from the point size rather than font metrics as in TextMesh Pro: at 36
            // points a glyph is 18 wide and a space 9, so "ab c" spans 18+18+9+18 = 63.
            float Advance(TMP_CharacterInfo c) => c.character == '\n' ? 0f
                : c.pointSize * (c.character == ' ' ? 0.25f : 0.5f);
            for (int i = 0; i < chars.Count; i++)
            {
                var c = chars[i];
                float adv = Advance(c);
                if (c.character == '\n')
                {
                    c.lineNumber = line; c.origin = x; c.xAdvance = x; chars[i] = c;
                    lineWidths.Add(x); lineHeights.Add(Mathf.Max(lineMax, c.pointSize)); paragraphEnds.Add(true); widest = Mathf.Max(widest, x);
                    line++; x = 0f; lineMax = 0f; lineStart = i + 1; lastSpace = -1;
                    continue;
                }
                if (!float.IsInfinity(maxWidth) && x + adv > maxWidth + 0.001f && i > lineStart && c.character != ' ')
                {
                    int breakAt = lastSpace > lineStart ? lastSpace + 1 : i;
                    float w = 0f;
                    for (int k = lineStart; k < breakAt; k++) if (!(k == breakAt - 1 && chars[k].character == ' ')) w = chars[k].xAdvance;
                    lineWidths.Add(w); lineHeights.Add(Mathf.Max(lineMax, em)); paragraphEnds.Add(false); widest = Mathf.Max(widest, w);
                    line++; x = 0f; lineMax = 0f; lineStart = breakAt; lastSpace = -1;
                    for (int k = breakAt; k < i; k++)
                    {
                        var p = chars[k]; float a = Advance(p);
                        p.lineNumber = line; p.origin = x; p.xAdvance = x + a; x += a; lineMax = Mathf.Max(lineMax, p.pointSize); chars[k] = p;
                    }
                }
                if (c.character == ' ') lastSpace = i;
                c.lineNumber = line; c.origin = x; c.xAdvance = x + adv; x += adv;
                lineMax = Mathf.Max(lineMax, c.pointSize);
                chars[i] = c;
            }
            lineWidths.Add(x); lineHeights.Add(Mathf.Max(lineMax, chars.Count > lineStart ? 0f : em)); paragraphEnds.Add(false); widest = Mathf.Max(widest, x);
            if (lineHeights[lineHeights.Count - 1] <= 0f) lineHeights[lineHeights.Count - 1] = em;

            // Vertical: each line is 1.2 of its largest point size, plus lineSpacing (and paragraphSpacing after a
            // newline) in em/100.
            var baselines = new float[lineHeights.Count];
            float y = 0f;
            for (int l = 0; l < lineHeights.Count; l++)
            {
                // A baseline sits 0.8 of the line's largest point size below the line's top, and
                // the next line starts 1.2 of it lower: two 36-point lines give baselines -28.8
                // and -72 and a height of 86.4 with no extra spacing.
                baselines[l] = y - lineHeights[l] * 0.8f;
                y -= lineHeights[l] * 1.2f + (l < lineHeights.Count - 1 ? (m_lineSpacing + (paragraphEnds[l] ? m_paragraphSpacing : 0f)) * em / 100f : 0f);
            }
            float height = chars.Count == 0 ? 0f : -y;

            if (info != null)
            {
                if (info.characterInfo.Length < chars.Count) info.characterInfo = new TMP_CharacterInfo[Mathf.NextPowerOfTwo(chars.Count)];
                for (int i = 0; i < chars.Count; i++)
                {
                    var c = chars[i];
                    c.baseLine = baselines[c.lineNumber];
                    c.ascender = c.baseLine + c.pointSize * 0.8f;
                    c.descender = c.baseLine - c.pointSize * 0.2f;
                    info.characterInfo[i] = c;
                }
                for (int i = chars.Count; i < info.characterInfo.Length; i++) info.characterInfo[i] = default;
                info.characterCount = chars.Count;
                info.linkInfo = links.ToArray();
                info.linkCount = links.Count;
            }
            return new LayoutResult { width = chars.Count == 0 ? 0f : widest, height = height, lineWidths = lineWidths };
        }

        static float ParseSize(string arg, float em)
        {
            arg = arg.Trim();
            if (arg.EndsWith("%") && float.TryParse(arg.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out float pct)) return em * pct / 100f;
            if (arg.EndsWith("em") && float.TryParse(arg.Substring(0, arg.Length - 2), NumberStyles.Float, CultureInfo.InvariantCulture, out float e)) return em * e;
            arg = arg.Replace("px", "");
            if (arg.StartsWith("+") && float.TryParse(arg.Substring(1), NumberStyles.Float, CultureInfo.InvariantCulture, out float plus)) return em + plus;
            if (arg.StartsWith("-") && float.TryParse(arg.Substring(1), NumberStyles.Float, CultureInfo.InvariantCulture, out float minus)) return em - minus;
            return float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float abs) ? abs : em;
        }

        /// <summary>One quad per visible character, in the text's colour.</summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var info = textInfo;
            for (int i = 0; i < info.characterCount; i++)
            {
                var c = info.characterInfo[i];
                if (!c.isVisible) continue;
                // Each visible character gets one quad whose UVs span the whole 0..1 range, rather
                // than its glyph's place in a font atlas as in TextMesh Pro.
                int start = vh.currentVertCount;
                vh.AddVert(c.bottomLeft, c.color, new Vector2(0f, 0f));
                vh.AddVert(c.topLeft, c.color, new Vector2(0f, 1f));
                vh.AddVert(c.topRight, c.color, new Vector2(1f, 1f));
                vh.AddVert(c.bottomRight, c.color, new Vector2(1f, 0f));
                vh.AddTriangle(start, start + 1, start + 2);
                vh.AddTriangle(start + 2, start + 3, start);
            }
        }

        public override Color color
        {
            get => base.color;
            set
            {
                base.color = value;
                if (m_textInfo == null) return;
                for (int i = 0; i < m_textInfo.characterCount; i++) m_textInfo.characterInfo[i].color = value;
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>World-space text: drawn by a MeshRenderer (added with it, as Unity's RequireComponent does).</summary>
    public class TextMeshPro : TMP_Text
    {
        internal override bool drawsOnCanvas => false;
        internal override void OnStandInAdded()
        {
            base.OnStandInAdded();
            if (GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>();
        }
    }

    public class TMP_SubMeshUI : MaskableGraphic
    {
        public Material sharedMaterial { get; set; }
    }
}
