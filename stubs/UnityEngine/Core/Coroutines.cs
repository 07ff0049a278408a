// Stand-in for UnityEngine (core module): plain replacement so the game's scripts run without Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityStandIn;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double m_until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                // Here this clock is the host's simulated unscaled time, so the wait ends after
                // that many seconds of stepped frames, not of wall-clock time as in Unity.
                double now = Time.realtimeSinceStartupAsDouble;
                if (m_until < 0) m_until = now + waitTime;
                if (now < m_until) return true;
                m_until = -1; return false;
            }
        }
        public override void Reset() => m_until = -1;
    }

    public class AsyncOperation : YieldInstruction
    {
        internal bool m_done;
        internal float m_progress;
        public bool isDone => m_done;
        public float progress => m_progress;
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed
        {
            add { if (m_done) value?.Invoke(this); else m_completed += value; }
            remove => m_completed -= value;
        }
        Action<AsyncOperation> m_completed;
        internal void Complete()
        {
            m_done = true; m_progress = 1f;
            try { m_completed?.Invoke(this); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> s_all = new List<Coroutine>();
        enum Wait { Frame, Seconds, EndOfFrame, Routine, Async }

        internal MonoBehaviour m_owner;
        internal IEnumerator m_root;
        readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        List<Coroutine> m_waiters;
        internal bool m_done;
        Wait m_wait;
        int m_frame;
        double m_until;
        AsyncOperation m_async;
        bool m_running;

        Coroutine() { }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { m_owner = owner, m_root = routine };
            c.m_stack.Push(routine);
            s_all.Add(c);
            c.Step();
            return c;
        }

        void Step()
        {
            if (m_running) return;
            m_running = true;
            try
            {
                while (!m_done)
                {
                    if (m_stack.Count == 0) { Finish(); return; }
                    var e = m_stack.Peek();
                    bool moved;
                    try { moved = e.MoveNext(); }
                    catch (Exception ex) { Debug.LogException(ex); Finish(); return; }
                    if (m_done) return;
                    if (!moved) { m_stack.Pop(); continue; }
                    object y = e.Current;
                    m_frame = Time.frameCount;
                    switch (y)
                    {
                        case null: m_wait = Wait.Frame; return;
                        case WaitForSeconds w: m_wait = Wait.Seconds; m_until = Time.timeAsDouble + w.m_seconds; return;
                        case WaitForEndOfFrame: m_wait = Wait.EndOfFrame; if (!Host.s_inEndOfFrame) m_frame--; return;
                        case Coroutine co:
                            if (co.m_done) continue;
                            m_wait = Wait.Routine; (co.m_waiters ??= new List<Coroutine>()).Add(this); return;
                        case AsyncOperation op:
                            if (op.isDone) continue;
                            m_wait = Wait.Async; m_async = op; return;
                        case IEnumerator inner: m_stack.Push(inner); continue;
                        default: m_wait = Wait.Frame; return;
                    }
                }
            }
            finally { m_running = false; }
        }

        void Finish()
        {
            if (m_done) return;
            m_done = true;
            s_all.Remove(this);
            var w = m_waiters; m_waiters = null;
            if (w != null) foreach (var c in w) if (!c.m_done && c.OwnerLive) c.Step();
        }
        internal void Stop() => Finish();

        bool OwnerLive => m_owner is not null && !m_owner.m_dead && m_owner.m_gameObject is not null && m_owner.m_gameObject.activeInHierarchy;

        /// Resumes coroutines waiting on a frame, on time or on an operation (after Update).
        internal static void Tick()
        {
            foreach (var c in s_all.ToArray())
            {
                if (c.m_done || c.m_frame >= Time.frameCount) continue;
                if (!c.OwnerLive) { c.Stop(); continue; }
                bool ready = c.m_wait switch
                {
                    Wait.Frame => true,
                    Wait.Seconds => Time.timeAsDouble >= c.m_until - 1e-9,
                    Wait.Async => c.m_async.isDone,
                    _ => false
                };
                if (ready) c.Step();
            }
        }
        internal static void TickEndOfFrame()
        {
            foreach (var c in s_all.ToArray())
                if (!c.m_done && c.m_wait == Wait.EndOfFrame && c.m_frame < Time.frameCount)
                {
                    if (!c.OwnerLive) c.Stop(); else c.Step();
                }
        }
    }
}
