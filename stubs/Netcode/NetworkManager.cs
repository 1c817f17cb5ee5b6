// Stand-in of Netcode for GameObjects (working replacement over LiteNetLib): NetworkManager, NetworkConfig and
// NetworkSceneManager. Host = server + local client 0; the server hands out client ids 1, 2, ...; every message is
// polled and handled on the main thread from Update (the engine's frame loop), and changes are flushed in LateUpdate.
using System;
using System.Collections.Generic;
using LiteNetLib;
using LiteNetLib.Utils;
using Unity.Netcode.Components;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Unity.Netcode
{
    /// <summary>
    /// Runs networking for one process: every message starts with one of these type bytes, followed
    /// by fields that the sender and the receiver read in the same order. On the server, client
    /// messages are handled as soon as the transport delivers them, and each allowed change is
    /// passed on to the other clients. On a client, server messages wait in a queue until Update,
    /// and a scene load holds the rest of the queue back by one frame. A joining client gets, in
    /// order, its id and the scene name, one Spawn per live object, and SyncDone, which marks it
    /// connected. Changed variables are collected through MarkDirty and sent in batches by
    /// FlushDirty.
    /// </summary>
    internal enum MessageType : byte
    {
        Approved = 1,
        Spawn,
        Despawn,
        VariableDelta,
        Rpc,
        SceneLoad,
        SyncDone,
        ClientConnected,
        ClientDisconnected,
        Transform
    }

    [Serializable]
    public class NetworkConfig
    {
        public GameObject PlayerPrefab;
        public NetworkTransport NetworkTransport;
    }

    public class NetworkSceneManager
    {
        readonly NetworkManager m_Manager;

        internal NetworkSceneManager(NetworkManager manager) { m_Manager = manager; }

        /// <summary>Server only: loads the scene here and on every connected client.</summary>
        public void LoadScene(string sceneName, LoadSceneMode loadSceneMode)
        {
            // This stub returns nothing and checks nothing: called on a client, it still loads the
            // scene locally, and it raises no scene events. Netcode returns a
            // SceneEventProgressStatus instead, and reports ServerOnlyAction when a client calls
            // it.
            m_Manager.KeepSpawnedObjectsAcrossLoad();
            var w = NetworkManager.NewMessage(MessageType.SceneLoad);
            w.Put(sceneName);
            w.Put((byte)loadSceneMode);
            m_Manager.SendToAllClients(w, DeliveryMethod.ReliableOrdered);
            SceneManager.LoadScene(sceneName, loadSceneMode);
        }
    }

    [DisallowMultipleComponent]
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();

        public NetworkSceneManager SceneManager { get; private set; }

        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public bool ShutdownInProgress { get; private set; }
        public ulong LocalClientId { get; private set; }
        public string DisconnectReason { get; private set; } = string.Empty;

        public IReadOnlyList<ulong> ConnectedClientsIds => m_ConnectedIds;

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        [NonSerialized] readonly Dictionary<uint, GameObject> m_Prefabs = new Dictionary<uint, GameObject>();
        [NonSerialized] readonly SortedDictionary<ulong, NetworkObject> m_Spawned = new SortedDictionary<ulong, NetworkObject>();
        [NonSerialized] readonly List<ulong> m_ConnectedIds = new List<ulong>();
        [NonSerialized] readonly HashSet<ulong> m_Synced = new HashSet<ulong>();
        [NonSerialized] readonly Dictionary<int, ulong> m_PeerToClient = new Dictionary<int, ulong>();
        [NonSerialized] readonly Dictionary<ulong, int> m_ClientToPeer = new Dictionary<ulong, int>();
        [NonSerialized] readonly List<NetworkVariableBase> m_Dirty = new List<NetworkVariableBase>();
        [NonSerialized] readonly Queue<byte[]> m_Inbound = new Queue<byte[]>();
        [NonSerialized] UnityTransport m_Transport;
        [NonSerialized] ulong m_NextObjectId = 1;
        [NonSerialized] ulong m_NextClientId = 1;
        [NonSerialized] int m_ServerPeer = -1;
        [NonSerialized] bool m_WaitForSceneLoad;

        void Awake()
        {
            if (Singleton == null) Singleton = this;
            SceneManager = new NetworkSceneManager(this);
        }

        void OnEnable()
        {
            if (Singleton == null) Singleton = this;
        }

        void OnDestroy()
        {
            if (IsListening) ShutdownInternal();
            if (Singleton == this) Singleton = null;
        }

        // ==================================================================
        // Prefabs
        // ==================================================================

        public void AddNetworkPrefab(GameObject prefab)
        {
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            var networkObject = prefab.GetComponent<NetworkObject>();
            if (networkObject == null)
            {
                Debug.LogError("[Netcode] " + prefab.name + " cannot be a network prefab: it has no NetworkObject.");
                return;
            }
            // A prefab without a hash gets FNV-1a of its name with any "(Clone)" suffixes removed.
            // Two prefabs with the same name therefore collide, and the later one replaces the
            // earlier. Netcode instead gives each prefab a hash in the editor from the asset's
            // identity.
            if (networkObject.GlobalObjectIdHash == 0) networkObject.GlobalObjectIdHash = StableHash(BaseName(prefab.name));
            if (m_Prefabs.TryGetValue(networkObject.GlobalObjectIdHash, out var existing) && existing != prefab)
                Debug.LogWarning("[Netcode] Network prefab " + prefab.name + " has the same hash as " + existing.name + "; it replaces it.");
            m_Prefabs[networkObject.GlobalObjectIdHash] = prefab;
        }

        internal static string BaseName(string name)
        {
            const string clone = "(Clone)";
            name = name ?? "";
            while (name.EndsWith(clone, StringComparison.Ordinal)) name = name.Substring(0, name.Length - clone.Length).TrimEnd();
            return name;
        }

        /// <summary>FNV-1a over UTF-16 code units: the same on every process.</summary>
        internal static uint StableHash(string text)
        {
            uint hash = 2166136261;
            foreach (char c in text)
            {
                hash ^= c;
                hash *= 16777619;
            }
            return hash == 0 ? 1u : hash;
        }

        // ==================================================================
        // Starting and stopping
        // ==================================================================

        public bool StartHost()
        {
            if (!CanStart()) return false;
            if (!m_Transport.StartServer(out var error))
            {
                Debug.LogError("[Netcode] " + error);
                DisconnectReason = error;
                UnhookTransport();
                return false;
            }

            IsServer = true;
            IsListening = true;
            LocalClientId = ServerClientId;
            m_NextClientId = 1;
            MarkStarted();

            IsConnectedClient = true;
            m_ConnectedIds.Add(ServerClientId);
            SpawnPlayerFor(ServerClientId);
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        public bool StartClient()
        {
            if (!CanStart()) return false;
            if (!m_Transport.StartClient(out var error))
            {
                Debug.LogError("[Netcode] " + error);
                DisconnectReason = error;
                UnhookTransport();
                return false;
            }

            IsListening = true;
            LocalClientId = ServerClientId;
            MarkStarted();
            return true;
        }

        bool CanStart()
        {
            if (IsListening)
            {
                Debug.LogWarning("[Netcode] Cannot start while an instance is already running.");
                return false;
            }
            m_Transport = (NetworkConfig != null ? NetworkConfig.NetworkTransport : null) as UnityTransport;
            if (m_Transport == null) m_Transport = GetComponent<UnityTransport>();
            if (m_Transport == null)
            {
                Debug.LogError("[Netcode] No transport has been selected!");
                return false;
            }
            if (SceneManager == null) SceneManager = new NetworkSceneManager(this);
            DisconnectReason = string.Empty;
            m_Transport.PeerConnected = OnPeerConnected;
            m_Transport.PeerDisconnected = OnPeerDisconnected;
            m_Transport.DataReceived = OnData;
            if (NetworkConfig != null && NetworkConfig.PlayerPrefab != null)
            {
                var no = NetworkConfig.PlayerPrefab.GetComponent<NetworkObject>();
                if (no == null || !m_Prefabs.ContainsKey(no.GlobalObjectIdHash)) AddNetworkPrefab(NetworkConfig.PlayerPrefab);
            }
            return true;
        }

        void MarkStarted()
        {
            Singleton = this;
            if (transform.parent == null) DontDestroyOnLoad(gameObject);
        }

        void UnhookTransport()
        {
            if (m_Transport == null) return;
            m_Transport.PeerConnected = null;
            m_Transport.PeerDisconnected = null;
            m_Transport.DataReceived = null;
            m_Transport.Stop();
            m_Transport = null;
        }

        public void Shutdown()
        {
            // The stub shuts down at once and takes no discardMessageQueue argument: spawned
            // objects are destroyed and all state is reset before the call returns. Netcode's
            // Shutdown(bool) only marks ShutdownInProgress and finishes later in the frame.
            if (IsListening || m_Transport != null) ShutdownInternal();
        }

        void ShutdownInternal()
        {
            if (ShutdownInProgress) return;
            ShutdownInProgress = true;
            try
            {
                FlushDirty();
                var spawned = new List<NetworkObject>(m_Spawned.Values);
                m_Spawned.Clear();
                foreach (var no in spawned)
                {
                    if (no == null) continue;
                    no.InvokeDespawn();
                    no.IsSpawned = false;
                    Destroy(no.gameObject);
                }
                UnhookTransport();
            }
            finally
            {
                m_Dirty.Clear();
                m_Inbound.Clear();
                m_ConnectedIds.Clear();
                m_Synced.Clear();
                m_PeerToClient.Clear();
                m_ClientToPeer.Clear();
                m_ServerPeer = -1;
                m_WaitForSceneLoad = false;
                IsServer = false;
                IsConnectedClient = false;
                IsListening = false;
                LocalClientId = ServerClientId;
                ShutdownInProgress = false;
            }
        }

        // ==================================================================
        // Frame loop
        // ==================================================================

        void Update()
        {
            if (m_Transport == null) return;
            m_Transport.Poll();
            if (!IsListening) return;
            m_WaitForSceneLoad = false;
            ProcessInbound();
            FlushDirty();
        }

        void LateUpdate()
        {
            if (!IsListening) return;
            foreach (var no in new List<NetworkObject>(m_Spawned.Values))
            {
                if (no == null || !no.IsSpawned) continue;
                foreach (var b in no.Behaviours)
                    if (b is NetworkTransform nt && nt != null) nt.Tick();
            }
            FlushDirty();
        }

        internal void MarkDirty(NetworkVariableBase variable) => m_Dirty.Add(variable);

        void FlushDirty()
        {
            if (m_Dirty.Count == 0 || !IsListening) return;
            var dirty = new List<NetworkVariableBase>(m_Dirty);
            m_Dirty.Clear();
            foreach (var v in dirty)
            {
                if (!v.m_Dirty) continue;
                if (!v.IsLive)
                {
                    v.ClearDelta();
                    continue;
                }
                var w = NewMessage(MessageType.VariableDelta);
                w.Put(v.m_Behaviour.NetworkObjectId);
                w.Put((ushort)v.m_Behaviour.m_BehaviourIndex);
                w.Put((ushort)v.m_Index);
                v.WriteDelta(w);
                v.ClearDelta();
                if (IsServer) SendToAllClients(w, DeliveryMethod.ReliableOrdered);
                else SendToServer(w, DeliveryMethod.ReliableOrdered);
            }
        }

        // ==================================================================
        // Sending
        // ==================================================================

        internal static NetDataWriter NewMessage(MessageType type)
        {
            var w = new NetDataWriter(true, 64);
            w.Put((byte)type);
            return w;
        }

        internal void SendToServer(NetDataWriter w, DeliveryMethod delivery)
        {
            if (m_Transport != null && m_ServerPeer >= 0) m_Transport.Send(m_ServerPeer, w, delivery);
        }

        internal void SendToClient(ulong clientId, NetDataWriter w, DeliveryMethod delivery)
        {
            if (m_Transport == null || clientId == LocalClientId || !m_Synced.Contains(clientId)) return;
            if (m_ClientToPeer.TryGetValue(clientId, out int peer)) m_Transport.Send(peer, w, delivery);
        }

        internal void SendToAllClients(NetDataWriter w, DeliveryMethod delivery, ulong except = ulong.MaxValue)
        {
            if (!IsServer) return;
            foreach (ulong id in m_ConnectedIds)
                if (id != except) SendToClient(id, w, delivery);
        }

        // ==================================================================
        // Server: spawning
        // ==================================================================

        internal void ServerSpawn(NetworkObject no, ulong owner, bool destroyWithScene)
        {
            if (no.GlobalObjectIdHash == 0) no.GlobalObjectIdHash = StableHash(BaseName(no.gameObject.name));
            if (!m_Prefabs.ContainsKey(no.GlobalObjectIdHash))
                Debug.LogWarning("[Netcode] " + no.name + " is not a registered network prefab; clients cannot spawn it.");

            no.NetworkObjectId = m_NextObjectId++;
            no.OwnerClientId = owner;
            no.DestroyWithScene = destroyWithScene;
            var behaviours = no.Behaviours;
            no.IsSpawned = true;
            m_Spawned[no.NetworkObjectId] = no;
            no.InvokeSpawn();
            if (!no.IsSpawned) return;

            SendToAllClients(SpawnMessage(no), DeliveryMethod.ReliableOrdered);

            // Every client that has it now got the current values in the spawn message.
            foreach (var b in behaviours)
            {
                if (b == null) continue;
                foreach (var v in b.m_Variables) v.ClearDelta();
                if (b is NetworkTransform nt) nt.MarkSent();
            }
        }

        NetDataWriter SpawnMessage(NetworkObject no)
        {
            var w = NewMessage(MessageType.Spawn);
            w.Put(no.NetworkObjectId);
            w.Put(no.GlobalObjectIdHash);
            w.Put(no.OwnerClientId);
            w.Put(no.DestroyWithScene);
            var t = no.transform;
            WireCodec.Write(w, t.position);
            WireCodec.Write(w, t.rotation);
            WireCodec.Write(w, t.localScale);
            var behaviours = no.Behaviours;
            w.Put((ushort)behaviours.Length);
            foreach (var b in behaviours)
            {
                var vars = b != null ? b.m_Variables : new NetworkVariableBase[0];
                w.Put((ushort)vars.Length);
                foreach (var v in vars) v.WriteFull(w);
            }
            return w;
        }

        internal void ServerDespawn(NetworkObject no, bool destroy)
        {
            if (!no.IsSpawned) return;
            no.InvokeDespawn();
            no.IsSpawned = false;
            m_Spawned.Remove(no.NetworkObjectId);
            var w = NewMessage(MessageType.Despawn);
            w.Put(no.NetworkObjectId);
            SendToAllClients(w, DeliveryMethod.ReliableOrdered);
            if (destroy) Destroy(no.gameObject);
        }

        /// <summary>A spawned object was destroyed without Despawn (Destroy, scene unload).</summary>
        internal void OnSpawnedObjectDestroyed(NetworkObject no)
        {
            if (ShutdownInProgress) return;
            if (IsServer)
            {
                ServerDespawn(no, false);
                return;
            }
            no.InvokeDespawn();
            no.IsSpawned = false;
            if (m_Spawned.TryGetValue(no.NetworkObjectId, out var known) && ReferenceEquals(known, no)) m_Spawned.Remove(no.NetworkObjectId);
        }

        void SpawnPlayerFor(ulong clientId)
        {
            var prefab = NetworkConfig != null ? NetworkConfig.PlayerPrefab : null;
            if (prefab == null) return;
            var go = Instantiate(prefab);
            var no = go.GetComponent<NetworkObject>();
            if (no == null)
            {
                Debug.LogError("[Netcode] The player prefab has no NetworkObject.");
                Destroy(go);
                return;
            }
            ServerSpawn(no, clientId, false);
        }

        /// <summary>Objects spawned with destroyWithScene false survive a networked scene load, as in Netcode.</summary>
        internal void KeepSpawnedObjectsAcrossLoad()
        {
            foreach (var no in m_Spawned.Values)
                if (no != null && !no.DestroyWithScene && no.transform.parent == null) DontDestroyOnLoad(no.gameObject);
        }

        // ==================================================================
        // Transport events
        // ==================================================================

        void OnPeerConnected(int peer)
        {
            if (!IsServer)
            {
                m_ServerPeer = peer;
                return;
            }

            ulong id = m_NextClientId++;
            m_PeerToClient[peer] = id;
            m_ClientToPeer[id] = peer;
            m_ConnectedIds.Add(id);
            SpawnPlayerFor(id);
            FlushDirty();

            var approved = NewMessage(MessageType.Approved);
            approved.Put(id);
            approved.Put(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name ?? "");
            approved.Put(m_ConnectedIds.Count);
            foreach (ulong c in m_ConnectedIds) approved.Put(c);
            m_Synced.Add(id);
            SendToClient(id, approved, DeliveryMethod.ReliableOrdered);
            foreach (var no in m_Spawned.Values)
                if (no != null && no.IsSpawned) SendToClient(id, SpawnMessage(no), DeliveryMethod.ReliableOrdered);
            SendToClient(id, NewMessage(MessageType.SyncDone), DeliveryMethod.ReliableOrdered);

            var joined = NewMessage(MessageType.ClientConnected);
            joined.Put(id);
            SendToAllClients(joined, DeliveryMethod.ReliableOrdered, id);
            OnClientConnectedCallback?.Invoke(id);
        }

        void OnPeerDisconnected(int peer, string reason)
        {
            if (!IsServer)
            {
                if (!IsListening) return;
                DisconnectReason = reason;
                ulong self = LocalClientId;
                OnClientDisconnectCallback?.Invoke(self);
                if (IsListening) ShutdownInternal();
                return;
            }

            if (!m_PeerToClient.TryGetValue(peer, out ulong id)) return;
            m_PeerToClient.Remove(peer);
            m_ClientToPeer.Remove(id);
            m_ConnectedIds.Remove(id);
            m_Synced.Remove(id);

            // Every object the leaving client owns is despawned and destroyed here. Netcode can
            // instead keep objects marked DontDestroyWithOwner and hand them to the server.
            foreach (var no in new List<NetworkObject>(m_Spawned.Values))
                if (no != null && no.IsSpawned && no.OwnerClientId == id) ServerDespawn(no, true);

            var left = NewMessage(MessageType.ClientDisconnected);
            left.Put(id);
            SendToAllClients(left, DeliveryMethod.ReliableOrdered);
            OnClientDisconnectCallback?.Invoke(id);
        }

        void OnData(int peer, byte[] data)
        {
            if (data == null || data.Length == 0) return;
            if (IsServer)
            {
                if (!m_PeerToClient.TryGetValue(peer, out ulong sender)) return;
                try { HandleFromClient(sender, data); }
                catch (Exception e) { Debug.LogException(e); }
                return;
            }
            m_Inbound.Enqueue(data);
        }

        // ==================================================================
        // Server: messages from clients
        // ==================================================================

        void HandleFromClient(ulong sender, byte[] data)
        {
            var r = new NetDataReader(data);
            var type = (MessageType)r.GetByte();
            switch (type)
            {
                case MessageType.VariableDelta:
                {
                    var v = FindVariable(r, out var no);
                    if (v == null) return;
                    if (v.WritePerm != NetworkVariableWritePermission.Owner || no.OwnerClientId != sender)
                    {
                        Debug.LogWarning("[Netcode] Client " + sender + " is not allowed to write a NetworkVariable of " + no.name + "; the change is dropped.");
                        return;
                    }
                    v.ReadDelta(r);
                    SendToAllClients(NetDataWriter.FromBytes(data, true), DeliveryMethod.ReliableOrdered, sender);
                    return;
                }
                case MessageType.Rpc:
                {
                    var b = FindBehaviour(r, out var no);
                    if (b == null) return;
                    var rpc = b.RpcByHash(r.GetUInt());
                    if (rpc == null || !rpc.IsServerRpc) return;
                    if (rpc.RequireOwnership && no.OwnerClientId != sender)
                    {
                        Debug.LogWarning("[Netcode] Only the owner can invoke a ServerRpc that requires ownership! (" + rpc.Method.Name + " from client " + sender + ")");
                        return;
                    }
                    b.ReceiveRpc(rpc, r, sender);
                    return;
                }
                case MessageType.Transform:
                {
                    var b = FindBehaviour(r, out var no) as NetworkTransform;
                    if (b == null || b.IsServerAuthoritativeInternal || no.OwnerClientId != sender) return;
                    b.Apply(r);
                    SendToAllClients(NetDataWriter.FromBytes(data, true), DeliveryMethod.ReliableOrdered, sender);
                    return;
                }
            }
        }

        NetworkBehaviour FindBehaviour(NetDataReader r, out NetworkObject no)
        {
            ulong id = r.GetULong();
            int index = r.GetUShort();
            if (!m_Spawned.TryGetValue(id, out no) || no == null || !no.IsSpawned) return null;
            var behaviours = no.Behaviours;
            return index < behaviours.Length ? behaviours[index] : null;
        }

        NetworkVariableBase FindVariable(NetDataReader r, out NetworkObject no)
        {
            var b = FindBehaviour(r, out no);
            int index = r.GetUShort();
            if (b == null || b.m_Variables == null || index >= b.m_Variables.Length) return null;
            return b.m_Variables[index];
        }

        // ==================================================================
        // Client: messages from the server
        // ==================================================================

        void ProcessInbound()
        {
            while (m_Inbound.Count > 0 && IsListening && !IsServer)
            {
                // After a scene load the rest waits for the next frame, when the new scene is in place.
                if (m_WaitForSceneLoad) return;
                var data = m_Inbound.Dequeue();
                try { HandleFromServer(data); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        void HandleFromServer(byte[] data)
        {
            var r = new NetDataReader(data);
            var type = (MessageType)r.GetByte();
            switch (type)
            {
                case MessageType.Approved:
                {
                    LocalClientId = r.GetULong();
                    string scene = r.GetString();
                    int count = r.GetInt();
                    m_ConnectedIds.Clear();
                    for (int i = 0; i < count; i++) m_ConnectedIds.Add(r.GetULong());
                    if (!string.IsNullOrEmpty(scene) && UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != scene)
                        LoadSceneForServer(scene, LoadSceneMode.Single);
                    return;
                }
                case MessageType.SyncDone:
                    IsConnectedClient = true;
                    OnClientConnectedCallback?.Invoke(LocalClientId);
                    return;
                case MessageType.ClientConnected:
                {
                    ulong id = r.GetULong();
                    if (!m_ConnectedIds.Contains(id)) m_ConnectedIds.Add(id);
                    return;
                }
                case MessageType.ClientDisconnected:
                    m_ConnectedIds.Remove(r.GetULong());
                    return;
                case MessageType.Spawn:
                    ClientSpawn(r);
                    return;
                case MessageType.Despawn:
                {
                    ulong id = r.GetULong();
                    if (!m_Spawned.TryGetValue(id, out var no)) return;
                    m_Spawned.Remove(id);
                    if (no == null) return;
                    no.InvokeDespawn();
                    no.IsSpawned = false;
                    Destroy(no.gameObject);
                    return;
                }
                case MessageType.VariableDelta:
                {
                    var v = FindVariable(r, out _);
                    if (v != null) v.ReadDelta(r);
                    return;
                }
                case MessageType.Rpc:
                {
                    var b = FindBehaviour(r, out _);
                    if (b == null) return;
                    var rpc = b.RpcByHash(r.GetUInt());
                    if (rpc != null && !rpc.IsServerRpc) b.ReceiveRpc(rpc, r, ServerClientId);
                    return;
                }
                case MessageType.Transform:
                {
                    var b = FindBehaviour(r, out _) as NetworkTransform;
                    if (b != null && !b.CanCommitToTransform) b.Apply(r);
                    return;
                }
                case MessageType.SceneLoad:
                {
                    string scene = r.GetString();
                    var mode = (LoadSceneMode)r.GetByte();
                    LoadSceneForServer(scene, mode);
                    return;
                }
            }
        }

        void LoadSceneForServer(string scene, LoadSceneMode mode)
        {
            KeepSpawnedObjectsAcrossLoad();
            UnityEngine.SceneManagement.SceneManager.LoadScene(scene, mode);
            m_WaitForSceneLoad = true;
        }

        void ClientSpawn(NetDataReader r)
        {
            ulong id = r.GetULong();
            uint hash = r.GetUInt();
            ulong owner = r.GetULong();
            bool destroyWithScene = r.GetBool();
            var position = WireCodec.ReadVector3(r);
            var rotation = WireCodec.ReadQuaternion(r);
            var scale = WireCodec.ReadVector3(r);

            if (m_Spawned.ContainsKey(id)) return;
            if (!m_Prefabs.TryGetValue(hash, out var prefab) || prefab == null)
            {
                Debug.LogError("[Netcode] Failed to spawn NetworkObject for Prefab Hash " + hash + ": no network prefab is registered with it.");
                return;
            }

            var go = Instantiate(prefab, position, rotation);
            go.transform.localScale = scale;
            var no = go.GetComponent<NetworkObject>();
            no.GlobalObjectIdHash = hash;
            no.NetworkObjectId = id;
            no.OwnerClientId = owner;
            no.DestroyWithScene = destroyWithScene;

            var behaviours = no.Behaviours;
            int count = r.GetUShort();
            if (count != behaviours.Length)
            {
                Debug.LogError("[Netcode] " + go.name + " has " + behaviours.Length + " NetworkBehaviours here but " + count + " on the server.");
            }
            else
            {
                foreach (var b in behaviours)
                {
                    int vars = r.GetUShort();
                    if (vars != b.m_Variables.Length)
                    {
                        Debug.LogError("[Netcode] " + b.GetType().Name + " has a different set of NetworkVariables on the server.");
                        break;
                    }
                    foreach (var v in b.m_Variables) v.ReadFull(r);
                }
            }

            no.IsSpawned = true;
            m_Spawned[id] = no;
            foreach (var b in behaviours)
                if (b is NetworkTransform nt) nt.MarkSent();
            no.InvokeSpawn();
        }
    }
}
