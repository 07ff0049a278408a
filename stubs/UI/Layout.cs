// Stand-in for UnityEngine.UI (uGUI package, layout): plain replacement so the game's scripts run without Unity.
// Layout components keep their settings; no automatic layout pass runs (LayoutRebuilder only records requests).
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    public abstract class LayoutGroup : UIBehaviour, ILayoutElement
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();
        public RectOffset padding { get => m_Padding; set => m_Padding = value; }
        public RectTransform rectTransform => transform as RectTransform;
        internal override void OnStandInAdded() { base.OnStandInAdded(); EnsureRectTransform(this); }

        readonly Vector2[] m_Total = new Vector2[3];   // min, preferred, flexible per axis (x, y)
        public virtual float minWidth => m_Total[0].x;
        public virtual float preferredWidth => m_Total[1].x;
        public virtual float flexibleWidth => m_Total[2].x;
        public virtual float minHeight => m_Total[0].y;
        public virtual float preferredHeight => m_Total[1].y;
        public virtual float flexibleHeight => m_Total[2].y;
        public virtual int layoutPriority => 0;

        /// <summary>The active children that take part in layout (no LayoutElement.ignoreLayout).</summary>
        protected List<RectTransform> rectChildren
        {
            get
            {
                var list = new List<RectTransform>();
                foreach (Transform t in transform)
                {
                    if (!(t is RectTransform rt) || !t.gameObject.activeInHierarchy) continue;
                    var le = t.GetComponent<LayoutElement>();
                    if (le != null && le.enabled && le.ignoreLayout) continue;
                    list.Add(rt);
                }
                return list;
            }
        }

        protected void SetLayoutInputForAxis(float totalMin, float totalPreferred, float totalFlexible, int axis)
        {
            m_Total[0][axis] = totalMin; m_Total[1][axis] = totalPreferred; m_Total[2][axis] = totalFlexible;
        }

        /// <summary>
        /// Empty here, while in Unity this base method gathers the layout children. This stub
        /// instead builds that list anew on every read of rectChildren.
        /// </summary>
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }

        /// <summary>min (0), preferred (1) or flexible (2) size of a child on an axis: the value of its
        /// highest-priority layout element that sets one (preferred is at least min).</summary>
        internal static float GetSize(RectTransform rect, int kind, int axis)
        {
            float value = 0f;
            int best = int.MinValue;
            float min = 0f;
            foreach (var c in rect.GetComponents<Component>())
            {
                if (!(c is ILayoutElement e) || (c is Behaviour b && !b.isActiveAndEnabled)) continue;
                float v = kind == 0 ? (axis == 0 ? e.minWidth : e.minHeight) : kind == 1 ? (axis == 0 ? e.preferredWidth : e.preferredHeight) : (axis == 0 ? e.flexibleWidth : e.flexibleHeight);
                if (v < 0f) continue;
                if (e.layoutPriority > best) { best = e.layoutPriority; value = v; }
                else if (e.layoutPriority == best && v > value) value = v;
            }
            if (kind == 1) min = GetSize(rect, 0, axis);
            return kind == 1 ? Mathf.Max(min, value) : value;
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        /// <summary>
        /// Only stored in this stub, since CalcAlongAxis never reads either scale flag. Unity
        /// multiplies each child's sizes by its local scale on that axis when the flag is set.
        /// </summary>
        public bool childScaleWidth { get; set; }
        public bool childScaleHeight { get; set; }

        /// <summary>Along the group's axis the children's sizes add up (with spacing); across it the largest wins.</summary>
        protected void CalcAlongAxis(int axis, bool isVertical)
        {
            float pad = axis == 0 ? m_Padding.horizontal : m_Padding.vertical;
            bool controlSize = axis == 0 ? childControlWidth : childControlHeight;
            bool forceExpand = axis == 0 ? childForceExpandWidth : childForceExpandHeight;
            bool along = (axis == 1) == isVertical;
            float totalMin = pad, totalPref = pad, totalFlex = 0f;
            var children = rectChildren;
            for (int i = 0; i < children.Count; i++)
            {
                var child = children[i];
                float min, pref, flex;
                if (controlSize) { min = GetSize(child, 0, axis); pref = GetSize(child, 1, axis); flex = GetSize(child, 2, axis); }
                else { min = pref = child.sizeDelta[axis]; flex = 0f; }
                if (forceExpand) flex = Mathf.Max(flex, 1f);
                if (along)
                {
                    float sp = i > 0 ? spacing : 0f;
                    totalMin += min + sp; totalPref += pref + sp; totalFlex += flex;
                }
                else
                {
                    totalMin = Mathf.Max(min + pad, totalMin); totalPref = Mathf.Max(pref + pad, totalPref); totalFlex = Mathf.Max(flex, totalFlex);
                }
            }
            SetLayoutInputForAxis(totalMin, Mathf.Max(totalMin, totalPref), totalFlex, axis);
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal() => CalcAlongAxis(0, false);
        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, false);
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal() => CalcAlongAxis(0, true);
        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, true);
    }

    /// <summary>
    /// Overrides neither input method, so its min, preferred and flexible sizes always stay 0. In
    /// Unity they follow cellSize, spacing, padding and the child count.
    /// </summary>
    public class GridLayoutGroup : LayoutGroup
    {
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
    }

    public class LayoutElement : UIBehaviour, ILayoutElement
    {
        public virtual bool ignoreLayout { get; set; }
        public virtual float minWidth { get; set; } = -1f;
        public virtual float minHeight { get; set; } = -1f;
        public virtual float preferredWidth { get; set; } = -1f;
        public virtual float preferredHeight { get; set; } = -1f;
        public virtual float flexibleWidth { get; set; } = -1f;
        public virtual float flexibleHeight { get; set; } = -1f;
        public virtual int layoutPriority { get; set; } = 1;
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
        internal override void OnStandInAdded() { base.OnStandInAdded(); EnsureRectTransform(this); }
    }

    public static class LayoutRebuilder
    {
        /// <summary>The rects a rebuild was asked for (no layout pass runs here).</summary>
        internal static readonly HashSet<RectTransform> s_Requested = new HashSet<RectTransform>();

        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { if (layoutRoot != null) s_Requested.Add(layoutRoot); }
        public static void MarkLayoutForRebuild(RectTransform rect) { if (rect != null) s_Requested.Add(rect); }
    }
}
