using Unity.Netcode;
using UnityEngine;
using VRShooter.Enemies;
using VRShooter.Net;
using VRShooter.Player;

namespace VRShooter.Host
{
    /// <summary>
    /// What a co-op session needs in the project, in its plainest form: the network prefabs and the
    /// NetworkPrefabManifest at Resources "Net/NetworkPrefabManifest" that NetworkGameSession registers
    /// (NetworkGameSession brings up the NetworkManager with its UnityTransport itself). The enemy, boss,
    /// bonus and shot prefabs are the Game scene's own (Prefabs keeps one of each).
    /// </summary>
    public static class NetScene
    {
        public static void Register()
        {
            var manifest = ScriptableObject.CreateInstance<NetworkPrefabManifest>();
            manifest.name = "NetworkPrefabManifest";
            manifest.prefabs.Add(PlayerPrefab());
            manifest.prefabs.Add(StatePrefab());
            foreach (EnemyDefinition def in Scenes.Enemies()) manifest.prefabs.Add(def.prefab);
            manifest.prefabs.Add(Prefabs.Boss());
            manifest.prefabs.AddRange(Prefabs.Bonuses());
            manifest.shotPrefabs.Add(Prefabs.EnemyShot());
            Resources.Register("Net/NetworkPrefabManifest", manifest);
            if (Resources.Load<GameObject>("AstroDude/PlayerAvatar") == null) Resources.Register("AstroDude/PlayerAvatar", Avatar());
        }

        /// <summary>The body each player's rig wears (PlayerAvatarRig), seen by the others and in the kill cam.</summary>
        static GameObject Avatar()
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            go.name = "PlayerAvatar";
            EngineLoop.MakePrefab(go);
            Object.DestroyImmediate(go.GetComponent<Collider>());
            go.AddComponent<PlayerAvatarAnimator>();
            return go;
        }

        /// <summary>Each player's body as the others see it: NetworkObject, NetworkPlayer, an owner-driven transform, PlayerHealth.</summary>
        static GameObject PlayerPrefab()
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            go.name = "Network Player";
            EngineLoop.MakePrefab(go);
            go.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            go.AddComponent<NetworkObject>();
            go.AddComponent<NetworkPlayer>();
            go.AddComponent<ClientNetworkTransform>();
            go.AddComponent<PlayerHealth>();
            return go;
        }

        /// <summary>The shared scores, lives and round state the host spawns.</summary>
        static GameObject StatePrefab()
        {
            var go = new GameObject("Network Game State");
            EngineLoop.MakePrefab(go);
            go.AddComponent<NetworkObject>();
            go.AddComponent<NetworkGameState>();
            return go;
        }
    }
}
