// Stand-in of the Unity engine (plain, no renderer): UnityEngine.Events (UnityEvent, UnityAction and their generic forms).
//
// Only runtime listeners exist (AddListener / RemoveListener / RemoveAllListeners / Invoke). There are no
// persistent (inspector-wired) listeners: GetPersistentEventCount is 0 and SetPersistentListenerState has nothing to switch.
// The runtime listener list is [System.NonSerialized]: Object.Instantiate of a component holding a UnityEvent
// (for example a Button's onClick) gives the copy an empty listener list, as Unity does for runtime listeners.
// The list is created lazily, so a copy made without running field initializers works too.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    public enum UnityEventCallState
    {
        Off = 0,
        EditorAndRuntime = 1,
        RuntimeOnly = 2
    }

    public enum PersistentListenerMode
    {
        EventDefined,
        Void,
        Object,
        Int,
        Float,
        String,
        Bool
    }

    [Serializable]
    public abstract class UnityEventBase
    {
        [NonSerialized] private List<Delegate> m_Calls;

        private List<Delegate> Calls
        {
            get
            {
                if (m_Calls == null) m_Calls = new List<Delegate>();
                return m_Calls;
            }
        }

        protected void AddCall(Delegate call)
        {
            if (call == null) return;
            Calls.Add(call);
        }

        protected void RemoveCall(Delegate call)
        {
            if (call == null || m_Calls == null) return;
            // Unity removes every registration of the same target+method.
            m_Calls.RemoveAll(d => d.Equals(call));
        }

        /// <summary>A snapshot, so listeners added or removed during Invoke take effect on the next call.</summary>
        protected Delegate[] Snapshot()
        {
            if (m_Calls == null || m_Calls.Count == 0) return Array.Empty<Delegate>();
            return m_Calls.ToArray();
        }

        public void RemoveAllListeners()
        {
            if (m_Calls != null) m_Calls.Clear();
        }

        /// <summary>Persistent (inspector) listeners do not exist in this stand-in.</summary>
        public int GetPersistentEventCount() => 0;

        public void SetPersistentListenerState(int index, UnityEventCallState state)
        {
            // No persistent listeners; Unity throws for an out-of-range index.
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        public string GetPersistentMethodName(int index) => throw new ArgumentOutOfRangeException(nameof(index));

        public Object GetPersistentTarget(int index) => throw new ArgumentOutOfRangeException(nameof(index));

        /// <summary>Stand-in helper: number of runtime listeners.</summary>
        internal int RuntimeListenerCount => m_Calls == null ? 0 : m_Calls.Count;

        /// <summary>Unity logs an exception thrown by a listener and carries on with the next one.</summary>
        protected static void Report(Exception e)
        {
            Debug.LogException(e);
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddCall(call);
        public void RemoveListener(UnityAction call) => RemoveCall(call);

        public void Invoke()
        {
            foreach (var d in Snapshot())
            {
                try { ((UnityAction)d)(); }
                catch (Exception e) { Report(e); }
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0> call) => RemoveCall(call);

        public void Invoke(T0 arg0)
        {
            foreach (var d in Snapshot())
            {
                try { ((UnityAction<T0>)d)(arg0); }
                catch (Exception e) { Report(e); }
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0, T1> call) => RemoveCall(call);

        public void Invoke(T0 arg0, T1 arg1)
        {
            foreach (var d in Snapshot())
            {
                try { ((UnityAction<T0, T1>)d)(arg0, arg1); }
                catch (Exception e) { Report(e); }
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => RemoveCall(call);

        public void Invoke(T0 arg0, T1 arg1, T2 arg2)
        {
            foreach (var d in Snapshot())
            {
                try { ((UnityAction<T0, T1, T2>)d)(arg0, arg1, arg2); }
                catch (Exception e) { Report(e); }
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2, T3> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2, T3> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0, T1, T2, T3> call) => RemoveCall(call);

        public void Invoke(T0 arg0, T1 arg1, T2 arg2, T3 arg3)
        {
            foreach (var d in Snapshot())
            {
                try { ((UnityAction<T0, T1, T2, T3>)d)(arg0, arg1, arg2, arg3); }
                catch (Exception e) { Report(e); }
            }
        }
    }
}
