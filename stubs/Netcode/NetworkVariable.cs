// Stand-in of Netcode for GameObjects (working replacement over LiteNetLib): NetworkVariable<T> and NetworkList<T>.
// The side allowed to write (server, or the owner for Owner write permission) sends changes; the NetworkManager
// flushes them once a frame and late joiners get the current values in the spawn message.
using System;
using System.Collections.Generic;
using LiteNetLib.Utils;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Only Everyone exists here, while Netcode for GameObjects also offers Owner read permission.
    /// </summary>
    public enum NetworkVariableReadPermission
    {
        Everyone
    }

    public enum NetworkVariableWritePermission
    {
        Server,
        Owner
    }

    public abstract class NetworkVariableBase
    {
        internal NetworkBehaviour m_Behaviour;
        internal int m_Index;
        internal bool m_Dirty;

        public readonly NetworkVariableWritePermission WritePerm;

        protected NetworkVariableBase(NetworkVariableWritePermission writePerm)
        {
            WritePerm = writePerm;
        }

        internal bool IsLive => m_Behaviour != null && m_Behaviour.IsSpawned && m_Behaviour.NetworkManager != null
                                && m_Behaviour.NetworkManager.IsListening;

        /// <summary>Whether this side may change the value now (anyone may before the object is spawned).</summary>
        internal bool CanWrite
        {
            get
            {
                if (!IsLive) return true;
                var manager = m_Behaviour.NetworkManager;
                return WritePerm == NetworkVariableWritePermission.Server
                    ? manager.IsServer
                    : m_Behaviour.OwnerClientId == manager.LocalClientId;
            }
        }

        internal bool CheckWrite()
        {
            if (CanWrite) return true;
            Debug.LogError("[Netcode] Client is not allowed to write to this NetworkVariable (" + GetType().Name + " on "
                + m_Behaviour.GetType().Name + ", write permission " + WritePerm + ").");
            return false;
        }

        internal void SetDirty()
        {
            if (!IsLive || m_Dirty) return;
            m_Dirty = true;
            m_Behaviour.NetworkManager.MarkDirty(this);
        }

        internal abstract void WriteFull(NetDataWriter writer);
        internal abstract void ReadFull(NetDataReader reader);
        internal abstract void WriteDelta(NetDataWriter writer);
        internal abstract void ReadDelta(NetDataReader reader);
        internal virtual void ClearDelta() { m_Dirty = false; }
    }

    public class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        public OnValueChangedDelegate OnValueChanged;

        T m_Value;

        /// <summary>
        /// The readPerm argument is ignored, so every client always gets the value. In the library,
        /// Owner read permission would limit it to the owner and the server.
        /// </summary>
        public NetworkVariable(T value = default,
            NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
            : base(writePerm)
        {
            m_Value = value;
        }

        public virtual T Value
        {
            get => m_Value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(m_Value, value)) return;
                if (!CheckWrite()) return;
                T previous = m_Value;
                m_Value = value;
                SetDirty();
                OnValueChanged?.Invoke(previous, m_Value);
            }
        }

        internal override void WriteFull(NetDataWriter writer) => WireCodec.Write(writer, m_Value);
        internal override void ReadFull(NetDataReader reader) => m_Value = WireCodec.Read<T>(reader);
        internal override void WriteDelta(NetDataWriter writer) => WireCodec.Write(writer, m_Value);

        internal override void ReadDelta(NetDataReader reader)
        {
            T previous = m_Value;
            m_Value = WireCodec.Read<T>(reader);
            if (!EqualityComparer<T>.Default.Equals(previous, m_Value)) OnValueChanged?.Invoke(previous, m_Value);
        }
    }

    public struct NetworkListEvent<T>
    {
        /// <summary>
        /// Only Add and Value exist here. The library's list event also reports Insert, Remove,
        /// RemoveAt, Clear and Full changes.
        /// </summary>
        public enum EventType : byte
        {
            Add,
            Value
        }

        public EventType Type;
        public T Value;
        public int Index;
    }

    public class NetworkList<T> : NetworkVariableBase where T : IEquatable<T>
    {
        public delegate void OnListChangedDelegate(NetworkListEvent<T> changeEvent);

        public event OnListChangedDelegate OnListChanged;

        readonly List<T> m_List = new List<T>();
        readonly List<NetworkListEvent<T>> m_Pending = new List<NetworkListEvent<T>>();

        /// <summary>
        /// Write permission is fixed to Server here. The library's constructor also takes initial
        /// values and read and write permissions.
        /// </summary>
        public NetworkList() : base(NetworkVariableWritePermission.Server) { }

        public int Count => m_List.Count;

        public T this[int index]
        {
            get => m_List[index];
            set
            {
                if (!CheckWrite()) return;
                T previous = m_List[index];
                if (previous.Equals(value)) return;
                m_List[index] = value;
                Changed(new NetworkListEvent<T> { Type = NetworkListEvent<T>.EventType.Value, Index = index, Value = value });
            }
        }

        public void Add(T item)
        {
            if (!CheckWrite()) return;
            m_List.Add(item);
            Changed(new NetworkListEvent<T> { Type = NetworkListEvent<T>.EventType.Add, Index = m_List.Count - 1, Value = item });
        }

        void Changed(NetworkListEvent<T> change)
        {
            if (IsLive)
            {
                m_Pending.Add(change);
                SetDirty();
            }
            OnListChanged?.Invoke(change);
        }

        internal override void WriteFull(NetDataWriter writer)
        {
            writer.Put(m_List.Count);
            foreach (var item in m_List) WireCodec.Write(writer, item);
        }

        internal override void ReadFull(NetDataReader reader)
        {
            m_List.Clear();
            int count = reader.GetInt();
            for (int i = 0; i < count; i++) m_List.Add(WireCodec.Read<T>(reader));
        }

        internal override void WriteDelta(NetDataWriter writer)
        {
            writer.Put(m_Pending.Count);
            foreach (var change in m_Pending)
            {
                writer.Put((byte)change.Type);
                writer.Put(change.Index);
                WireCodec.Write(writer, change.Value);
            }
        }

        internal override void ReadDelta(NetDataReader reader)
        {
            int count = reader.GetInt();
            for (int i = 0; i < count; i++)
            {
                var change = new NetworkListEvent<T>
                {
                    Type = (NetworkListEvent<T>.EventType)reader.GetByte(),
                    Index = reader.GetInt(),
                    Value = WireCodec.Read<T>(reader)
                };
                switch (change.Type)
                {
                    case NetworkListEvent<T>.EventType.Add:
                        m_List.Add(change.Value);
                        change.Index = m_List.Count - 1;
                        break;
                    case NetworkListEvent<T>.EventType.Value:
                        if (change.Index < 0 || change.Index >= m_List.Count) continue;
                        m_List[change.Index] = change.Value;
                        break;
                }
                OnListChanged?.Invoke(change);
            }
        }

        internal override void ClearDelta()
        {
            base.ClearDelta();
            m_Pending.Clear();
        }
    }
}
