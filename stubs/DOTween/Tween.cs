// Replacement for DOTween: small working tween engine (tweens, sequences, eases, loops, links) driven by the stand-in's frame loop.
using System;
using System.Collections.Generic;
using DG.Tweening.Core;
using DG.Tweening.Core.Easing;
using DG.Tweening.Core.Enums;
using UnityEngine;

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);
}

namespace DG.Tweening.Core.Enums
{
    // Where a tween sits: at the root (driven by the frame loop) or nested inside a sequence.
    internal enum TweenPlace { Root, Nested, Dead }
}

namespace DG.Tweening.Core.Easing
{
    public static class EaseManager
    {
        const float HalfPi = Mathf.PI / 2f;

        // Maps the fraction t (0..1) of a tween's time to its eased progress.
        public static float Evaluate(Ease ease, float t, float overshoot)
        {
            switch (ease)
            {
                case Ease.Linear: return t;
                case Ease.InSine: return 1f - Mathf.Cos(t * HalfPi);
                case Ease.OutSine: return Mathf.Sin(t * HalfPi);
                case Ease.InOutSine: return -(Mathf.Cos(Mathf.PI * t) - 1f) / 2f;
                case Ease.InQuad: return t * t;
                case Ease.OutQuad: return 1f - (1f - t) * (1f - t);
                case Ease.InOutQuad: return t < 0.5f ? 2f * t * t : 1f - Pow(-2f * t + 2f, 2) / 2f;
                case Ease.InCubic: return t * t * t;
                case Ease.OutCubic: return 1f - Pow(1f - t, 3);
                case Ease.InOutCubic: return t < 0.5f ? 4f * t * t * t : 1f - Pow(-2f * t + 2f, 3) / 2f;
                case Ease.InBack: return t * t * ((overshoot + 1f) * t - overshoot);
                case Ease.OutBack: { float u = t - 1f; return 1f + (overshoot + 1f) * u * u * u + overshoot * u * u; }
                case Ease.OutBounce: return Bounce(t);
                case Ease.OutElastic:
                    if (t <= 0f) return 0f;
                    if (t >= 1f) return 1f;
                    return Mathf.Pow(2f, -10f * t) * Mathf.Sin((t * 10f - 0.75f) * (2f * Mathf.PI / 3f)) + 1f;
                default: return t;
            }
        }

        static float Pow(float v, int n) { float r = 1f; for (int i = 0; i < n; i++) r *= v; return r; }

        static float Bounce(float t)
        {
            const float n = 7.5625f, d = 2.75f;
            if (t < 1f / d) return n * t * t;
            if (t < 2f / d) { t -= 1.5f / d; return n * t * t + 0.75f; }
            if (t < 2.5f / d) { t -= 2.25f / d; return n * t * t + 0.9375f; }
            t -= 2.625f / d; return n * t * t + 0.984375f;
        }
    }
}

namespace DG.Tweening
{
    public enum Ease { Unset, Linear, InSine, OutSine, InOutSine, InQuad, OutQuad, InOutQuad, InCubic, OutCubic, InOutCubic, InBack, OutBack, OutBounce, OutElastic }
    public enum LoopType { Restart, Yoyo, Incremental }
    public enum RotateMode { Fast }
    public enum LinkBehaviour { KillOnDisable, CompleteAndKillOnDisable, KillOnDestroy }

    public delegate void TweenCallback();
    public delegate void TweenCallback<in T>(T value);

    public abstract class Tween
    {
        public object id, target;
        internal Ease ease = Ease.OutQuad;
        internal float overshoot = 1.70158f, delay, duration;
        internal int loops = 1;
        internal LoopType loopType;
        internal bool independent, playing = true, started, complete;
        internal TweenPlace place = TweenPlace.Root;
        internal GameObject link;
        internal LinkBehaviour linkBehaviour;
        internal TweenCallback onComplete, onUpdate, onKill;
        internal float elapsed = -1f;      // position inside the tween's own time, delay included; -1 = never updated
        int renderedLoop;

        internal bool active => place != TweenPlace.Dead;
        internal bool infinite => loops < 0;
        // Time the tween spans inside a sequence (infinite loops count once there).
        internal float FullSpan => delay + duration * (loops < 0 ? 1 : loops);

        protected abstract void Startup();
        // Applies the tween at the given loop and time inside that loop.
        protected abstract void Render(int loop, float time);
        internal virtual void RewindToStart() { }

        // Moves to the given position (delay included); returns true when the tween reached its end.
        internal bool Goto(float position)
        {
            float d = duration, prev = elapsed;
            elapsed = position;
            if (position < delay)
            {
                if (started && prev > position) Render(0, 0f);
                return false;
            }
            if (!started) { started = true; Startup(); renderedLoop = 0; }
            float t = position - delay;
            int loop;
            bool end = !infinite && (d <= 0f || t >= d * loops);
            if (end) { loop = Math.Max(loops, 1) - 1; t = d; }
            else { loop = d > 0f ? (int)(t / d) : 0; t -= loop * d; }
            while (renderedLoop < loop)
            {
                Render(renderedLoop, d);
                renderedLoop++;
                if (loopType == LoopType.Restart) RewindToStart();
            }
            if (loop < renderedLoop) renderedLoop = loop;
            Render(loop, t);
            return end;
        }

        // Eased fraction for the loop/time pair, honouring Yoyo (odd loops run backwards).
        internal float Fraction(int loop, float time)
        {
            float d = duration;
            if (loopType == LoopType.Yoyo && (loop & 1) == 1) time = d - time;
            float f = d > 0f ? EaseManager.Evaluate(ease, Mathf.Clamp01(time / d), overshoot) : 1f;
            return loopType == LoopType.Incremental ? loop + f : f;
        }

        // One frame of a root tween.
        internal void Advance(float dt)
        {
            if (!playing || complete) return;
            bool end = Goto(elapsed < 0f ? dt : elapsed + dt);
            if (started) onUpdate?.Invoke();
            if (end) Finish();
        }

        internal void Finish()
        {
            complete = true; playing = false;
            onComplete?.Invoke();
            if (place == TweenPlace.Root) KillNow();
        }

        internal void DoComplete()
        {
            if (!active || infinite || complete) return;
            Goto(FullSpan);
            onUpdate?.Invoke();
            Finish();
        }

        internal virtual void KillNow()
        {
            if (!active) return;
            place = TweenPlace.Dead; playing = false;
            TweenManager.Remove(this);
            onKill?.Invoke();
        }
    }

    public abstract class Tweener : Tween { }

    // A tweener over any value type: start captured when it starts, value computed by an interpolation.
    internal sealed class ValueTweener<T> : Tweener
    {
        readonly Func<T> get; readonly Action<T> set; readonly T end;
        readonly Func<T, T, float, T> eval;
        T start;
        public ValueTweener(Func<T> get, Action<T> set, T end, float duration, Func<T, T, float, T> eval)
        { this.get = get; this.set = set; this.end = end; this.duration = duration; this.eval = eval; TweenManager.Add(this); }
        protected override void Startup() => start = get();
        protected override void Render(int loop, float time) => set(eval(start, end, Fraction(loop, time)));
        internal override void RewindToStart() => set(eval(start, end, 0f));
    }

    public sealed class Sequence : Tween
    {
        sealed class Item { public float at; public Tween tween; public TweenCallback callback; }
        readonly List<Item> items = new List<Item>();
        float lastStart, local = -1f;

        internal Sequence() { ease = Ease.Linear; TweenManager.Add(this); }

        public Sequence Append(Tween t) { lastStart = duration; return Insert(duration, t); }
        public Sequence Join(Tween t) => Insert(lastStart, t);
        public Sequence Insert(float atPosition, Tween t)
        {
            if (t == null || !t.active || t.place == TweenPlace.Nested) return this;
            TweenManager.Remove(t);
            t.place = TweenPlace.Nested;
            lastStart = atPosition;
            items.Add(new Item { at = atPosition, tween = t });
            duration = Math.Max(duration, atPosition + t.FullSpan);
            return this;
        }
        public Sequence AppendInterval(float interval) { duration += Math.Max(0f, interval); return this; }
        public Sequence AppendCallback(TweenCallback callback)
        {
            if (callback != null) items.Add(new Item { at = duration, callback = callback });
            return this;
        }

        protected override void Startup() { }

        protected override void Render(int loop, float time)
        {
            float d = duration;
            if (loopType == LoopType.Yoyo && (loop & 1) == 1) time = d - time;
            float to = d > 0f ? EaseManager.Evaluate(ease, Mathf.Clamp01(time / d), overshoot) * d : d;
            if (to >= local)
            {
                foreach (Item it in items)
                {
                    if (it.at > to) continue;
                    if (it.callback != null) { if (it.at > local) it.callback(); continue; }
                    Tween t = it.tween;
                    float p = to - it.at;
                    if (t.complete && p >= t.FullSpan) continue;
                    bool end = t.Goto(Math.Min(p, t.FullSpan));
                    t.onUpdate?.Invoke();
                    if (end && !t.complete) { t.complete = true; t.onComplete?.Invoke(); }
                }
            }
            else
            {
                for (int i = items.Count - 1; i >= 0; i--)
                {
                    Tween t = items[i].tween;
                    float p = Math.Max(0f, to - items[i].at);
                    if (t == null || !t.started || p >= t.elapsed) continue;
                    t.complete = false;
                    t.Goto(p);
                }
            }
            local = to;
        }

        internal override void RewindToStart() { Render(0, 0f); local = -1f; }

        internal override void KillNow()
        {
            if (!active) return;
            foreach (Item it in items) if (it.tween != null) it.tween.place = TweenPlace.Dead;
            base.KillNow();
        }
    }

    internal static class TweenManager
    {
        static readonly List<Tween> roots = new List<Tween>();
        static bool hooked;

        internal static void Add(Tween t)
        {
            if (!hooked)
            {
                hooked = true;
                UnityStandIn.Host.AfterUpdate += Update;
                UnityStandIn.Host.Resetting += Clear;
            }
            roots.Add(t);
        }
        internal static void Remove(Tween t) => roots.Remove(t);
        internal static List<Tween> Snapshot() => new List<Tween>(roots);

        static void Clear()
        {
            foreach (Tween t in roots) t.place = TweenPlace.Dead;
            roots.Clear();
            UnityStandIn.Host.AfterUpdate -= Update;
            UnityStandIn.Host.Resetting -= Clear;
            hooked = false;
        }

        static void Update()
        {
            foreach (Tween t in Snapshot())
            {
                if (!t.active) continue;
                try
                {
                    if (t.target is UnityEngine.Object o && o == null) { t.KillNow(); continue; }
                    if (!ReferenceEquals(t.link, null))
                    {
                        if (t.link == null) { t.KillNow(); continue; }
                        if (t.linkBehaviour != LinkBehaviour.KillOnDestroy && !t.link.activeInHierarchy)
                        {
                            if (t.linkBehaviour == LinkBehaviour.CompleteAndKillOnDisable) t.DoComplete();
                            t.KillNow();
                            continue;
                        }
                    }
                    t.Advance(t.independent ? Time.unscaledDeltaTime : Time.deltaTime);
                }
                catch (Exception e)
                {
                    // Safe mode: a tween whose target or callback fails is dropped, as DOTween does.
                    Debug.LogWarning("DOTween: a tween was killed after an error: " + e.Message);
                    t.KillNow();
                }
            }
        }

        static bool Matches(Tween t, object targetOrId) =>
            targetOrId != null && (Equals(targetOrId, t.id) || ReferenceEquals(targetOrId, t.target));

        internal static int Kill(object targetOrId, bool complete)
        {
            int n = 0;
            foreach (Tween t in Snapshot())
                if (t.active && Matches(t, targetOrId)) { if (complete) t.DoComplete(); t.KillNow(); n++; }
            return n;
        }

        internal static int Complete(object targetOrId)
        {
            int n = 0;
            foreach (Tween t in Snapshot())
                if (t.active && !t.infinite && Matches(t, targetOrId)) { t.DoComplete(); n++; }
            return n;
        }

        internal static bool IsTweening(object targetOrId)
        {
            foreach (Tween t in roots) if (t.active && Matches(t, targetOrId)) return true;
            return false;
        }
    }

    public static class DOTween
    {
        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration) =>
            new ValueTweener<float>(() => getter(), v => setter(v), endValue, duration, (a, b, f) => a + (b - a) * f);
        public static Sequence Sequence() => new Sequence();
        public static int Kill(object targetOrId, bool complete = false) => TweenManager.Kill(targetOrId, complete);
        public static int Complete(object targetOrId) => TweenManager.Complete(targetOrId);
        public static bool IsTweening(object targetOrId) => TweenManager.IsTweening(targetOrId);
    }

    public static class DOVirtual
    {
        public static Tweener Float(float from, float to, float duration, TweenCallback<float> onVirtualUpdate) =>
            new ValueTweener<float>(() => from, v => onVirtualUpdate?.Invoke(v), to, duration, (a, b, f) => a + (b - a) * f);
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { if (t != null) t.ease = ease == Ease.Unset ? Ease.OutQuad : ease; return t; }
        public static T SetEase<T>(this T t, Ease ease, float overshoot) where T : Tween { if (t != null) { t.SetEase(ease); t.overshoot = overshoot; } return t; }
        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween
        {
            if (t != null && !t.started) { t.loops = loops == 0 ? 1 : loops; t.loopType = loopType; }
            return t;
        }
        public static T SetDelay<T>(this T t, float delay) where T : Tween { if (t != null && !t.started) t.delay = Math.Max(0f, delay); return t; }
        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween { if (t != null) t.independent = isIndependentUpdate; return t; }
        public static T SetLink<T>(this T t, GameObject gameObject, LinkBehaviour behaviour = LinkBehaviour.KillOnDestroy) where T : Tween
        { if (t != null) { t.link = gameObject; t.linkBehaviour = behaviour; } return t; }
        public static T SetTarget<T>(this T t, object target) where T : Tween { if (t != null) t.target = target; return t; }
        public static T SetId<T>(this T t, object id) where T : Tween { if (t != null) t.id = id; return t; }
        /// <summary>
        /// Ignores the flag and returns the tween unchanged; DOTween uses it to pool killed tweens
        /// for reuse, which never happens in this stub.
        /// </summary>
        public static T SetRecyclable<T>(this T t, bool recyclable) where T : Tween => t;
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { if (t != null) t.onComplete = action; return t; }
        public static T OnUpdate<T>(this T t, TweenCallback action) where T : Tween { if (t != null) t.onUpdate = action; return t; }
        public static T OnKill<T>(this T t, TweenCallback action) where T : Tween { if (t != null) t.onKill = action; return t; }
    }

    public static class TweenExtensions
    {
        public static void Kill(this Tween t, bool complete = false)
        {
            if (t == null || !t.active || t.place == TweenPlace.Nested) return;
            if (complete) t.DoComplete();
            t.KillNow();
        }
        public static void Complete(this Tween t) { if (t != null && t.place == TweenPlace.Root) t.DoComplete(); }
        public static bool IsActive(this Tween t) => t != null && t.active;
        public static bool IsComplete(this Tween t) => t != null && t.active && t.complete;
        public static bool IsPlaying(this Tween t) => t != null && t.active && t.playing;
        public static void Play(this Tween t) { if (t != null && t.active && !t.complete) t.playing = true; }
        public static void Pause(this Tween t) { if (t != null && t.active) t.playing = false; }
        /// <summary>
        /// Gives a CustomYieldInstruction that stops waiting once the tween completes or is killed,
        /// where DOTween returns a YieldInstruction from a coroutine it starts.
        /// </summary>
        public static CustomYieldInstruction WaitForCompletion(this Tween t) => new WaitForTween(t);

        sealed class WaitForTween : CustomYieldInstruction
        {
            readonly Tween t;
            public WaitForTween(Tween t) { this.t = t; }
            public override bool keepWaiting => t != null && t.active && !t.complete;
        }
    }
}
