// Replacement for DOTween: the DO... shortcut tweens the game calls on Transform, RectTransform, CanvasGroup, SpriteRenderer and Graphic.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        static Tweener Make<T>(object target, Func<T> get, Action<T> set, T end, float duration, Func<T, T, float, T> eval) =>
            new ValueTweener<T>(get, set, end, duration, eval).SetTarget(target);
        static Tweener V3(object target, Func<Vector3> get, Action<Vector3> set, Vector3 end, float duration) =>
            Make(target, get, set, end, duration, Vector3.LerpUnclamped);
        static Tweener V2(object target, Func<Vector2> get, Action<Vector2> set, Vector2 end, float duration) =>
            Make(target, get, set, end, duration, Vector2.LerpUnclamped);
        static Tweener F(object target, Func<float> get, Action<float> set, float end, float duration) =>
            Make(target, get, set, end, duration, (a, b, f) => a + (b - a) * f);

        // Euler rotation the shortest way on each axis (RotateMode.Fast).
        static Tweener Euler(Transform t, bool local, Vector3 end, float duration) =>
            Make(t, () => local ? t.localEulerAngles : t.eulerAngles,
                v => { if (local) t.localRotation = Quaternion.Euler(v); else t.rotation = Quaternion.Euler(v); },
                end, duration, (a, b, f) => a + new Vector3(Delta(a.x, b.x), Delta(a.y, b.y), Delta(a.z, b.z)) * f);
        static float Delta(float from, float to) { float d = (to - from) % 360f; if (d > 180f) d -= 360f; if (d < -180f) d += 360f; return d; }

        public static Tweener DOScale(this Transform t, Vector3 endValue, float duration) => V3(t, () => t.localScale, v => t.localScale = v, endValue, duration);
        public static Tweener DOScale(this Transform t, float endValue, float duration) => t.DOScale(new Vector3(endValue, endValue, endValue), duration);
        public static Tweener DOScaleX(this Transform t, float endValue, float duration) =>
            F(t, () => t.localScale.x, v => { Vector3 s = t.localScale; s.x = v; t.localScale = s; }, endValue, duration);
        /// <summary>
        /// The snapping flag is ignored here and on the other position, anchor and size shortcuts
        /// except DOShakeAnchorPos, so values are never rounded; DOTween rounds them to whole
        /// numbers when it is true.
        /// </summary>
        public static Tweener DOMove(this Transform t, Vector3 endValue, float duration, bool snapping = false) => V3(t, () => t.position, v => t.position = v, endValue, duration);
        public static Tweener DOMoveY(this Transform t, float endValue, float duration, bool snapping = false) =>
            F(t, () => t.position.y, v => { Vector3 p = t.position; p.y = v; t.position = p; }, endValue, duration);
        public static Tweener DOLocalMove(this Transform t, Vector3 endValue, float duration, bool snapping = false) => V3(t, () => t.localPosition, v => t.localPosition = v, endValue, duration);
        public static Tweener DORotate(this Transform t, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast) => Euler(t, false, endValue, duration);
        public static Tweener DOLocalRotate(this Transform t, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast) => Euler(t, true, endValue, duration);
        public static Tweener DOLocalRotateQuaternion(this Transform t, Quaternion endValue, float duration) =>
            Make(t, () => t.localRotation, v => t.localRotation = v, endValue, duration, Quaternion.SlerpUnclamped);

        // Springs the scale around its start by punch, vibrato swings that die out; ends where it began.
        public static Tweener DOPunchScale(this Transform t, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f)
        {
            int swings = Math.Max(1, vibrato);
            return Make(t, () => t.localScale, v => t.localScale = v, punch, duration, (a, p, f) =>
            {
                float s = Mathf.Sin(f * swings * 2f * Mathf.PI);
                if (s < 0f) s *= Mathf.Clamp01(elasticity);
                return a + p * (s * (1f - f));
            }).SetEase(Ease.Linear);
        }

        public static Tweener DOAnchorPos(this RectTransform t, Vector2 endValue, float duration, bool snapping = false) => V2(t, () => t.anchoredPosition, v => t.anchoredPosition = v, endValue, duration);
        public static Tweener DOAnchorPosY(this RectTransform t, float endValue, float duration, bool snapping = false) =>
            F(t, () => t.anchoredPosition.y, v => { Vector2 p = t.anchoredPosition; p.y = v; t.anchoredPosition = p; }, endValue, duration);
        public static Tweener DOAnchorPos3D(this RectTransform t, Vector3 endValue, float duration, bool snapping = false) => V3(t, () => t.anchoredPosition3D, v => t.anchoredPosition3D = v, endValue, duration);
        public static Tweener DOSizeDelta(this RectTransform t, Vector2 endValue, float duration, bool snapping = false) => V2(t, () => t.sizeDelta, v => t.sizeDelta = v, endValue, duration);

        // Random jolts around the start, each turned away from the last within randomness degrees,
        // shrinking to nothing when fadeOut is set; ends back at the start.
        public static Tweener DOShakeAnchorPos(this RectTransform t, float duration, Vector2 strength, int vibrato = 10, float randomness = 90f, bool snapping = false, bool fadeOut = true)
        {
            int n = Math.Max(2, Mathf.RoundToInt(vibrato * duration));
            var offsets = new Vector2[n + 1];
            float angle = UnityEngine.Random.Range(0f, 360f);
            for (int k = 1; k < n; k++)
            {
                angle += 180f + UnityEngine.Random.Range(-randomness, randomness);
                float size = fadeOut ? 1f - (float)k / n : 1f, rad = angle * Mathf.Deg2Rad;
                offsets[k] = new Vector2(Mathf.Cos(rad) * strength.x, Mathf.Sin(rad) * strength.y) * size;
            }
            return Make(t, () => t.anchoredPosition, v => t.anchoredPosition = v, Vector2.zero, duration, (a, _, f) =>
            {
                float x = Mathf.Clamp01(f) * n;
                int i = Math.Min(n - 1, (int)x);
                Vector2 v = a + Vector2.LerpUnclamped(offsets[i], offsets[i + 1], x - i);
                return snapping ? new Vector2(Mathf.Round(v.x), Mathf.Round(v.y)) : v;
            }).SetEase(Ease.Linear);
        }

        public static Tweener DOFade(this CanvasGroup g, float endValue, float duration) => F(g, () => g.alpha, v => g.alpha = v, endValue, duration);
        public static Tweener DOFade(this SpriteRenderer r, float endValue, float duration) =>
            F(r, () => r.color.a, v => { Color c = r.color; c.a = v; r.color = c; }, endValue, duration);
        public static Tweener DOColor(this Graphic g, Color endValue, float duration) =>
            Make(g, () => g.color, v => g.color = v, endValue, duration, Color.LerpUnclamped);

        public static int DOKill(this Component c, bool complete = false) => DOTween.Kill(c, complete);
        public static int DOComplete(this Component c) => DOTween.Complete(c);
    }
}
