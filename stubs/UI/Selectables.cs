// Stand-in for UnityEngine.UI (uGUI package, controls): plain replacement so the game's scripts run without Unity.
// Controls keep their values and fire their events; Selectable navigation follows explicit links or, in the
// automatic modes, the nearest selectable in the moved direction.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
        public static ColorBlock defaultColorBlock = new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255), highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255), selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128), colorMultiplier = 1f, fadeDuration = 0.1f,
        };
    }

    [Serializable]
    public struct Navigation
    {
        [Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        /// <summary>
        /// Only stored in this stub, because FindSelectable never wraps. In Unity, a selectable
        /// that finds nothing in the moved direction with this set jumps to the furthest one on the
        /// opposite side.
        /// </summary>
        public bool wrapAround { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public class Selectable : UIBehaviour, IMoveHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler,
        IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        protected enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }

        static readonly List<Selectable> s_Selectables = new List<Selectable>();
        static Selectable() { UnityStandIn.Host.Resetting += () => s_Selectables.Clear(); }

        [SerializeField] Navigation m_Navigation = Navigation.defaultNavigation;
        [SerializeField] Transition m_Transition = Transition.ColorTint;
        [SerializeField] ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        [SerializeField] Graphic m_TargetGraphic;
        [SerializeField] bool m_Interactable = true;
        bool m_Pointer, m_Pressed, m_Selected;

        public Navigation navigation { get => m_Navigation; set => m_Navigation = value; }
        public Transition transition { get => m_Transition; set { m_Transition = value; OnSetProperty(); } }
        public ColorBlock colors { get => m_Colors; set { m_Colors = value; OnSetProperty(); } }
        public Graphic targetGraphic { get => m_TargetGraphic; set { m_TargetGraphic = value; OnSetProperty(); } }
        public Image image { get => m_TargetGraphic as Image; set => m_TargetGraphic = value; }
        public bool interactable
        {
            get => m_Interactable;
            set
            {
                if (m_Interactable == value) return;
                m_Interactable = value;
                if (!value && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                    EventSystem.current.SetSelectedGameObject(null);
                OnSetProperty();
            }
        }

        protected override void Awake()
        {
            base.Awake();
            if (m_TargetGraphic == null) m_TargetGraphic = GetComponent<Graphic>();
        }
        protected override void OnEnable() { base.OnEnable(); if (!s_Selectables.Contains(this)) s_Selectables.Add(this); OnSetProperty(); }
        /// <summary>
        /// Clears only the pointer flags and leaves m_Selected and the target graphic's tint as
        /// they were. Unity also clears the selection flag and resets the tint at once when
        /// disabled.
        /// </summary>
        protected override void OnDisable() { s_Selectables.Remove(this); m_Pointer = m_Pressed = false; base.OnDisable(); }

        /// <summary>Interactable here and not switched off by a CanvasGroup above it.</summary>
        public virtual bool IsInteractable()
        {
            if (!m_Interactable) return false;
            // ignoreParentGroups is never read, so the walk always goes up to the root. Unity
            // stops climbing at a CanvasGroup that ignores its parent groups.
            for (var t = transform; t != null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                    if (g.enabled && !g.interactable) return false;
            return true;
        }

        protected SelectionState currentSelectionState =>
            !IsInteractable() ? SelectionState.Disabled : m_Pressed ? SelectionState.Pressed :
            m_Selected ? SelectionState.Selected : m_Pointer ? SelectionState.Highlighted : SelectionState.Normal;

        protected bool IsPressed() => IsActive() && m_Pressed;
        protected bool IsHighlighted() => IsActive() && m_Pointer;

        void OnSetProperty() { if (isActiveAndEnabled) DoStateTransition(currentSelectionState, true); }

        protected virtual void DoStateTransition(SelectionState state, bool instant)
        {
            // Only ColorTint does anything in this stub. SpriteSwap and Animation leave the
            // graphic untouched, whereas Unity swaps the image's sprite or sets animator triggers
            // for them.
            if (m_Transition != Transition.ColorTint || m_TargetGraphic == null) return;
            Color c = state switch
            {
                SelectionState.Highlighted => m_Colors.highlightedColor,
                SelectionState.Pressed => m_Colors.pressedColor,
                SelectionState.Selected => m_Colors.selectedColor,
                SelectionState.Disabled => m_Colors.disabledColor,
                _ => m_Colors.normalColor,
            };
            m_TargetGraphic.CrossFadeColor(c * m_Colors.colorMultiplier, instant ? 0f : m_Colors.fadeDuration, true, true);
        }

        public virtual void Select()
        {
            var es = EventSystem.current;
            if (es == null || es.alreadySelecting) return;
            es.SetSelectedGameObject(gameObject);
        }

        public virtual Selectable FindSelectable(Vector3 dir)
        {
            dir = dir.normalized;
            // Measures from both transforms' positions. Unity measures from a point on the edge of
            // this rect, in the moved direction, to the centre of each candidate's rect, so nearby
            // picks can differ for rects with off-centre pivots.
            Vector3 from = transform.position;
            Selectable best = null;
            float bestScore = float.NegativeInfinity;
            foreach (var s in s_Selectables)
            {
                if (s == this || s == null || !s.IsInteractable() || s.navigation.mode == Navigation.Mode.None) continue;
                Vector3 d = s.transform.position - from;
                float dot = Vector3.Dot(dir, d);
                if (dot <= 0f) continue;
                float score = dot / d.sqrMagnitude;
                if (score > bestScore) { bestScore = score; best = s; }
            }
            return best;
        }

        Selectable FindAlong(Navigation.Mode axis, Selectable explicitTarget, Vector3 dir)
        {
            if (m_Navigation.mode == Navigation.Mode.Explicit) return explicitTarget;
            return (m_Navigation.mode & axis) != 0 ? FindSelectable(transform.rotation * dir) : null;
        }
        public virtual Selectable FindSelectableOnLeft() => FindAlong(Navigation.Mode.Horizontal, m_Navigation.selectOnLeft, Vector3.left);
        public virtual Selectable FindSelectableOnRight() => FindAlong(Navigation.Mode.Horizontal, m_Navigation.selectOnRight, Vector3.right);
        public virtual Selectable FindSelectableOnUp() => FindAlong(Navigation.Mode.Vertical, m_Navigation.selectOnUp, Vector3.up);
        public virtual Selectable FindSelectableOnDown() => FindAlong(Navigation.Mode.Vertical, m_Navigation.selectOnDown, Vector3.down);

        public virtual void OnMove(AxisEventData eventData)
        {
            Selectable next = eventData.moveDir switch
            {
                MoveDirection.Left => FindSelectableOnLeft(),
                MoveDirection.Right => FindSelectableOnRight(),
                MoveDirection.Up => FindSelectableOnUp(),
                MoveDirection.Down => FindSelectableOnDown(),
                _ => null,
            };
            if (next != null && next.IsActive()) { eventData.selectedObject = next.gameObject; eventData.Use(); }
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            m_Pressed = true; OnSetProperty();
        }
        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            m_Pressed = false; OnSetProperty();
        }
        public virtual void OnPointerEnter(PointerEventData eventData) { m_Pointer = true; OnSetProperty(); }
        public virtual void OnPointerExit(PointerEventData eventData) { m_Pointer = false; OnSetProperty(); }
        public virtual void OnSelect(BaseEventData eventData) { m_Selected = true; OnSetProperty(); }
        public virtual void OnDeselect(BaseEventData eventData) { m_Selected = false; OnSetProperty(); }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            m_OnClick.Invoke();
        }
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            Press();
        }
        /// <summary>
        /// Only invokes onClick. Unity also shows the pressed state after a submit and fades back
        /// afterwards.
        /// </summary>
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }

        public ToggleEvent onValueChanged = new ToggleEvent();
        [SerializeField] ToggleGroup m_Group;
        [SerializeField] bool m_IsOn;

        public ToggleGroup group
        {
            get => m_Group;
            set
            {
                if (m_Group != null) m_Group.UnregisterToggle(this);
                m_Group = value;
                if (m_Group != null && IsActive())
                {
                    m_Group.RegisterToggle(this);
                    if (m_IsOn) m_Group.NotifyToggleOn(this);
                }
            }
        }

        public bool isOn { get => m_IsOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        void Set(bool value, bool sendCallback)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            if (m_Group != null && m_Group.isActiveAndEnabled && IsActive())
            {
                if (m_IsOn || (!m_Group.AnyTogglesOn() && !m_Group.allowSwitchOff))
                {
                    m_IsOn = true;
                    m_Group.NotifyToggleOn(this, sendCallback);
                }
            }
            if (sendCallback) onValueChanged.Invoke(m_IsOn);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (m_Group != null) { m_Group.RegisterToggle(this); if (m_IsOn) m_Group.NotifyToggleOn(this); }
        }
        protected override void OnDisable() { if (m_Group != null) m_Group.UnregisterToggle(this); base.OnDisable(); }

        void InternalToggle() { if (IsActive() && IsInteractable()) isOn = !isOn; }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) InternalToggle(); }
        public virtual void OnSubmit(BaseEventData eventData) => InternalToggle();
    }

    public class ToggleGroup : UIBehaviour
    {
        [SerializeField] bool m_AllowSwitchOff;
        readonly HashSet<Toggle> m_Toggles = new HashSet<Toggle>();   // not copied by Instantiate: toggles register on enable
        public bool allowSwitchOff { get => m_AllowSwitchOff; set => m_AllowSwitchOff = value; }

        public void RegisterToggle(Toggle toggle) => m_Toggles.Add(toggle);
        public void UnregisterToggle(Toggle toggle) => m_Toggles.Remove(toggle);
        /// <summary>
        /// Does not check that toggle is registered here. Unity throws an ArgumentException when
        /// the toggle is not part of the group.
        /// </summary>
        public void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
        {
            foreach (var t in new List<Toggle>(m_Toggles))
            {
                if (t == toggle) continue;
                if (sendCallback) t.isOn = false; else t.SetIsOnWithoutNotify(false);
            }
        }
        public bool AnyTogglesOn() { foreach (var t in m_Toggles) if (t != null && t.isOn) return true; return false; }
    }

    /// <summary>
    /// Pointer presses and drags never move the value in this stub. Only the setters and OnMove
    /// change it, whereas in Unity clicking or dragging sets the value from the pointer's position
    /// along the slider.
    /// </summary>
    public class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        [Serializable] public class SliderEvent : UnityEvent<float> { }

        [SerializeField] RectTransform m_FillRect;
        [SerializeField] RectTransform m_HandleRect;
        [SerializeField] Direction m_Direction = Direction.LeftToRight;
        [SerializeField] float m_MinValue;
        [SerializeField] float m_MaxValue = 1f;
        [SerializeField] bool m_WholeNumbers;
        [SerializeField] protected float m_Value;
        [SerializeField] SliderEvent m_OnValueChanged = new SliderEvent();

        public RectTransform fillRect { get => m_FillRect; set { m_FillRect = value; UpdateVisuals(); } }
        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }
        public Direction direction { get => m_Direction; set { m_Direction = value; UpdateVisuals(); } }
        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value); UpdateVisuals(); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value); UpdateVisuals(); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; Set(m_Value); UpdateVisuals(); } }
        public SliderEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public virtual float value { get => m_WholeNumbers ? Mathf.Round(m_Value) : m_Value; set => Set(value); }
        public float normalizedValue
        {
            get => Mathf.Approximately(minValue, maxValue) ? 0f : Mathf.InverseLerp(minValue, maxValue, value);
            set => this.value = Mathf.Lerp(minValue, maxValue, value);
        }
        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        float ClampValue(float input)
        {
            float v = Mathf.Clamp(input, minValue, maxValue);
            return m_WholeNumbers ? Mathf.Round(v) : v;
        }

        protected virtual void Set(float input, bool sendCallback = true)
        {
            float newValue = ClampValue(input);
            if (m_Value == newValue) return;
            m_Value = newValue;
            UpdateVisuals();
            if (sendCallback) m_OnValueChanged.Invoke(newValue);
        }

        protected override void OnEnable() { base.OnEnable(); Set(m_Value, false); UpdateVisuals(); }

        int axis => m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft ? 0 : 1;
        bool reverse => m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;

        /// <summary>Moves the fill and handle anchors to the value, as the real slider lays them out.</summary>
        void UpdateVisuals()
        {
            float n = normalizedValue;
            if (m_FillRect != null)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                if (reverse) min[axis] = 1f - n; else max[axis] = n;
                m_FillRect.anchorMin = min; m_FillRect.anchorMax = max;
            }
            if (m_HandleRect != null)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                min[axis] = max[axis] = reverse ? 1f - n : n;
                m_HandleRect.anchorMin = min; m_HandleRect.anchorMax = max;
            }
        }

        public override void OnMove(AxisEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) { base.OnMove(eventData); return; }
            float step = m_WholeNumbers ? 1f : (maxValue - minValue) * 0.1f;
            bool horizontal = axis == 0;
            switch (eventData.moveDir)
            {
                case MoveDirection.Left when horizontal && FindSelectableOnLeft() == null: Set(value + (reverse ? step : -step)); break;
                case MoveDirection.Right when horizontal && FindSelectableOnRight() == null: Set(value + (reverse ? -step : step)); break;
                case MoveDirection.Up when !horizontal && FindSelectableOnUp() == null: Set(value + (reverse ? -step : step)); break;
                case MoveDirection.Down when !horizontal && FindSelectableOnDown() == null: Set(value + (reverse ? step : -step)); break;
                default: base.OnMove(eventData); break;
            }
        }
    }

    /// <summary>
    /// Takes no drag or scroll-wheel input and runs no per-frame movement, unlike Unity. So
    /// movementType, inertia and scrollSensitivity are only stored, and velocity changes only
    /// through its setter, StopMovement and SetNormalized.
    /// </summary>
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        [SerializeField] RectTransform m_Content;
        [SerializeField] RectTransform m_Viewport;
        public RectTransform content { get => m_Content; set => m_Content = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public Vector2 velocity { get; set; }

        internal override void OnStandInAdded() { base.OnStandInAdded(); EnsureRectTransform(this); }

        RectTransform viewRect => m_Viewport != null ? m_Viewport : transform as RectTransform;

        public void StopMovement() => velocity = Vector2.zero;

        /// <summary>Content rect corners in the view's local space.</summary>
        bool GetBounds(out Bounds view, out Bounds content)
        {
            view = content = default;
            var vr = viewRect;
            if (m_Content == null || vr == null) return false;
            var r = vr.rect;
            view = new Bounds(r.center, r.size);
            var corners = new Vector3[4];
            m_Content.GetWorldCorners(corners);
            content = new Bounds(vr.InverseTransformPoint(corners[0]), Vector3.zero);
            for (int i = 1; i < 4; i++) content.Encapsulate(vr.InverseTransformPoint(corners[i]));
            return true;
        }

        float GetNormalized(int axis)
        {
            if (!GetBounds(out var view, out var content)) return 0f;
            float hidden = content.size[axis] - view.size[axis];
            if (hidden <= 0f) return view.min[axis] > content.min[axis] ? 1f : 0f;
            return (view.min[axis] - content.min[axis]) / hidden;
        }

        void SetNormalized(float value, int axis)
        {
            if (!GetBounds(out var view, out var content)) return;
            float hidden = content.size[axis] - view.size[axis];
            float newMin = view.min[axis] - value * hidden;
            float offset = newMin - content.min[axis];
            if (Mathf.Abs(offset) < 0.01f) return;
            Vector3 local = m_Content.localPosition;
            local[axis] += offset;
            m_Content.localPosition = local;
            velocity = new Vector2(axis == 0 ? 0f : velocity.x, axis == 1 ? 0f : velocity.y);
        }

        public float verticalNormalizedPosition { get => GetNormalized(1); set => SetNormalized(value, 1); }
    }

    /// <summary>
    /// An empty Selectable with no text, no typing and no value events, unlike Unity's InputField.
    /// </summary>
    public class InputField : Selectable { }
}
