using System.Collections.Generic;
using UnityEngine;

namespace VRShooter.Net
{
    /// <summary>
    /// The spawnable prefabs a lobby registers with NGO at connect time.
    ///
    /// Read at runtime because NGO resolves a <c>NetworkObject</c> by its globally
    /// unique <c>PrefabHash</c> when a client receives a SpawnMessage: one missing
    /// prefab and <c>HandleNetworkObjectShow</c> logs
    /// "Failed to spawn NetworkObject for Prefab Hash" and that object never exists
    /// on the client. The list is rebuilt from the prefab folder by an editor tool.
    /// </summary>
    [CreateAssetMenu(fileName = "NetworkPrefabManifest", menuName = "VR Shooter/Network Prefab Manifest")]
    public sealed class NetworkPrefabManifest : ScriptableObject
    {
        [Tooltip("Rebuilt by the editor tool. Every entry must carry a NetworkObject.")]
        public List<GameObject> prefabs = new List<GameObject>();

        [Tooltip("Rebuilt by the editor tool. Enemy/boss shot prefabs, drawn but never spawned.")]
        public List<GameObject> shotPrefabs = new List<GameObject>();

        /// <summary>
        /// The manifest is loaded at most once per process; a missing asset is remembered as null
        /// rather than retried.
        /// </summary>
        static NetworkPrefabManifest _cached;
        static bool _cacheTried;
        public static NetworkPrefabManifest Load()
            => Resources.Load<NetworkPrefabManifest>("Net/NetworkPrefabManifest");

        static NetworkPrefabManifest Cached()
        {
            // A failed load still sets the flag, so a null result is cached and every later lookup
            // answers -1 or null.
            if (!_cacheTried) { _cached = Load(); _cacheTried = true; }
            return _cached;
        }

        /// <summary>
        /// Index of a shot prefab for the wire, or -1 for null/unregistered.
        /// </summary>
        public static int ShotIndexOf(GameObject prefab)
        {
            if (prefab == null) return -1;
            var m = Cached();
            if (m == null) return -1;
            // The wire index is the list position, so both sides need the same shotPrefabs order;
            // reordering the list changes what every index means.
            for (int i = 0; i < m.shotPrefabs.Count; i++)
                if (m.shotPrefabs[i] == prefab) return i;
            return -1;
        }

        public static GameObject ShotAt(int index)
        {
            var m = Cached();
            // Any index outside the list, including -1 from ShotIndexOf, yields null rather than
            // throwing.
            return m != null && index >= 0 && index < m.shotPrefabs.Count ? m.shotPrefabs[index] : null;
        }
    }
}
