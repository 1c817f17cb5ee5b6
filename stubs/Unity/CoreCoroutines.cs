// Stand-in of the Unity engine (plain, no renderer): coroutines and yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_WaitUntilTime = -1f;

        public float waitTime { get; set; }

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntilTime < 0f) m_WaitUntilTime = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntilTime;
                if (!wait) m_WaitUntilTime = -1f;
                return wait;
            }
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { None, NextFrame, Seconds, EndOfFrame, Coroutine }

        internal MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        internal bool m_Running;
        internal Wait m_Wait;
        internal int m_WaitFrame;
        internal double m_WaitUntil;
        internal Coroutine m_WaitTarget;
        internal List<Coroutine> m_Waiters;

        internal Coroutine() { }
    }

    internal static class CoroutineRunner
    {
        internal static readonly List<Coroutine> s_All = new List<Coroutine>();

        public static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { m_Owner = owner };
            c.m_Stack.Push(routine);
            if (owner.m_Coroutines == null) owner.m_Coroutines = new List<Coroutine>();
            owner.m_Coroutines.Add(c);
            s_All.Add(c);
            Step(c);
            return c;
        }

        public static void Stop(Coroutine c)
        {
            if (c == null || c.m_Done) return;
            Finish(c, false);
        }

        static void Finish(Coroutine c, bool resumeWaiters)
        {
            if (c.m_Done) return;
            c.m_Done = true;
            c.m_Wait = Coroutine.Wait.None;
            c.m_Stack.Clear();
            c.m_Owner?.m_Coroutines?.Remove(c);
            s_All.Remove(c);
            var waiters = c.m_Waiters;
            c.m_Waiters = null;
            if (waiters == null) return;
            foreach (var w in waiters)
            {
                if (w.m_Done || w.m_WaitTarget != c) continue;
                w.m_Wait = Coroutine.Wait.None;
                w.m_WaitTarget = null;
                // A coroutine waiting on another one goes on as soon as that one ends.
                Step(w);
            }
        }

        /// <summary>Runs the coroutine until its next yield, and records what it waits for.</summary>
        public static void Step(Coroutine c)
        {
            if (c.m_Done || c.m_Running) return;
            c.m_Running = true;
            try
            {
                while (true)
                {
                    if (c.m_Done) return;
                    if (c.m_Owner == null || c.m_Owner.m_Destroyed)
                    {
                        Finish(c, true);
                        return;
                    }
                    var top = c.m_Stack.Peek();
                    bool moved;
                    try
                    {
                        moved = top.MoveNext();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e, c.m_Owner);
                        c.m_Running = false;
                        Finish(c, true);
                        return;
                    }
                    if (c.m_Done) return;
                    if (!moved)
                    {
                        c.m_Stack.Pop();
                        if (c.m_Stack.Count == 0)
                        {
                            c.m_Running = false;
                            Finish(c, true);
                            return;
                        }
                        continue;
                    }
                    if (top is CustomYieldInstruction)
                    {
                        // MoveNext said keepWaiting: look again next frame.
                        SetWait(c, Coroutine.Wait.NextFrame);
                        return;
                    }
                    object y = top.Current;
                    switch (y)
                    {
                        case null:
                            SetWait(c, Coroutine.Wait.NextFrame);
                            return;
                        case WaitForSeconds w:
                            SetWait(c, Coroutine.Wait.Seconds);
                            c.m_WaitUntil = Time.s_Time + w.m_Seconds;
                            return;
                        case WaitForEndOfFrame _:
                            SetWait(c, Coroutine.Wait.EndOfFrame);
                            return;
                        case Coroutine other:
                            if (other.m_Done || ReferenceEquals(other, c))
                            {
                                SetWait(c, Coroutine.Wait.NextFrame);
                                return;
                            }
                            SetWait(c, Coroutine.Wait.Coroutine);
                            c.m_WaitTarget = other;
                            (other.m_Waiters ?? (other.m_Waiters = new List<Coroutine>())).Add(c);
                            return;
                        case IEnumerator nested:
                            c.m_Stack.Push(nested);
                            continue;
                        default:
                            SetWait(c, Coroutine.Wait.NextFrame);
                            return;
                    }
                }
            }
            finally
            {
                c.m_Running = false;
            }
        }

        static void SetWait(Coroutine c, Coroutine.Wait w)
        {
            c.m_Wait = w;
            c.m_WaitFrame = Time.s_FrameCount;
            c.m_WaitTarget = null;
        }

        /// <summary>After Update: resumes coroutines waiting for a frame or for seconds.</summary>
        public static void RunFramePhase()
        {
            if (s_All.Count == 0) return;
            foreach (var c in s_All.ToArray())
            {
                if (c.m_Done || c.m_WaitFrame >= Time.s_FrameCount) continue;
                switch (c.m_Wait)
                {
                    case Coroutine.Wait.NextFrame:
                        Step(c);
                        break;
                    case Coroutine.Wait.Seconds:
                        if (Time.s_Time >= c.m_WaitUntil - 1e-7) Step(c);
                        break;
                }
            }
        }

        public static void RunEndOfFramePhase()
        {
            if (s_All.Count == 0) return;
            foreach (var c in s_All.ToArray())
                if (!c.m_Done && c.m_Wait == Coroutine.Wait.EndOfFrame) Step(c);
        }

        public static void Clear()
        {
            foreach (var c in s_All.ToArray()) c.m_Done = true;
            s_All.Clear();
        }
    }
}
