// Stand-in of Netcode for GameObjects (working replacement over LiteNetLib): NetworkObject. The server's Spawn makes
// the same registered prefab appear on every client with the same NetworkObjectId, owner and pose.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    [DisallowMultipleComponent]
    public sealed class NetworkObject : MonoBehaviour
    {
        // Identifies the registered prefab this object was made from; copied by Instantiate like Unity's.
        [SerializeField] internal uint GlobalObjectIdHash;

        internal NetworkBehaviour[] m_Behaviours;

        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; internal set; }
        public bool DestroyWithScene { get; set; }

        public NetworkManager NetworkManager => NetworkManager.Singleton;

        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;

        public void Spawn(bool destroyWithScene = false)
        {
            var manager = NetworkManager;
            // Each failed check here throws InvalidOperationException, whereas Netcode for
            // GameObjects throws its own types: NotListeningException, NotServerException and
            // SpawnStateException.
            if (manager == null || !manager.IsListening)
                throw new InvalidOperationException("NetworkManager is not listening, start a server or host before spawning objects");
            if (!manager.IsServer)
                throw new InvalidOperationException("Only server can spawn NetworkObjects");
            if (IsSpawned)
                throw new InvalidOperationException("Object is already spawned");
            manager.ServerSpawn(this, NetworkManager.ServerClientId, destroyWithScene);
        }

        public void Despawn(bool destroy = true)
        {
            var manager = NetworkManager;
            if (!IsSpawned || manager == null || !manager.IsServer)
            {
                Debug.LogError("[Netcode] Only the server can despawn a spawned NetworkObject (" + name + ").");
                return;
            }
            manager.ServerDespawn(this, destroy);
        }

        internal NetworkBehaviour[] Behaviours
        {
            get
            {
                if (m_Behaviours == null)
                {
                    m_Behaviours = GetComponentsInChildren<NetworkBehaviour>(true);
                    for (int i = 0; i < m_Behaviours.Length; i++)
                    {
                        m_Behaviours[i].m_BehaviourIndex = i;
                        m_Behaviours[i].InitializeVariables();
                    }
                }
                return m_Behaviours;
            }
        }

        internal void InvokeSpawn()
        {
            foreach (var b in Behaviours)
            {
                if (b == null) continue;
                try { b.OnNetworkSpawn(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal void InvokeDespawn()
        {
            foreach (var b in Behaviours)
            {
                if (b == null) continue;
                try { b.OnNetworkDespawn(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        void OnDestroy()
        {
            var manager = NetworkManager;
            if (IsSpawned && manager != null) manager.OnSpawnedObjectDestroyed(this);
        }
    }
}
