// Stand-in of the Unity engine (plain, no renderer): UnityEngine.Events (UnityEvent, UnityAction and their generic forms).
//
// Only runtime listeners exist (AddListener / RemoveAllListeners / Invoke). There are no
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

    public enum UnityEventCallState
    {
        Off = 0,
        EditorAndRuntime = 1,
        RuntimeOnly = 2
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

        public void Invoke(T0 arg0)
        {
            foreach (var d in Snapshot())
            {
                try { ((UnityAction<T0>)d)(arg0); }
                catch (Exception e) { Report(e); }
            }
        }
    }
}
