using System.Collections;
using System.Collections.Generic;
using System.Net;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace VRShooter.Net
{
    /// <summary>
    /// The one place a co-op session is started and ended: hosting on a port or through a relay,
    /// joining by friend code, address or relay code, and leaving again.
    ///
    /// It brings up the NetworkManager when the scene has none, registers the prefabs of
    /// <see cref="NetworkPrefabManifest"/> (the one carrying <see cref="NetworkPlayer"/> is the
    /// player prefab), and on the host spawns the shared <see cref="NetworkGameState"/>.
    /// Survives scene loads, so the game scene can still leave the session the menu started.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class NetworkGameSession : MonoBehaviour
    {
        public static NetworkGameSession Instance { get; private set; }

        /// <summary>Offline until a host or client has actually started, and again once it ends.</summary>
        public NetRole Role { get; private set; }

        /// <summary>Why the last attempt failed or the session ended, in words a player can act on.</summary>
        public string LastError { get; private set; }

        readonly RelayLink _relay = new RelayLink();
        public RelayLink Relay => _relay;

        /// <summary>
        /// Looks up the public address and asks the router for the port. Started the first time
        /// the host's addresses are asked for, released on leaving.
        /// </summary>
        InternetGateway _gateway;
        ushort _port;
        bool _viaRelay;
        bool _joined;

        /// <summary>Bumped by Leave, so a relay booking that finishes after it starts nothing.</summary>
        int _attempt;

        /// <summary>
        /// Address enumeration walks every adapter, so the list is reused for a moment rather than
        /// rebuilt on every frame the host page asks.
        /// </summary>
        const float OptionsRefreshInterval = 1f;
        List<HostAddress> _options;
        float _optionsAt;

        NetworkManager _prepared;
        GameObject _statePrefab;

        public static NetworkGameSession Ensure()
        {
            if (Instance != null) return Instance;
            var go = new GameObject("~Network Session");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<NetworkGameSession>();
            return Instance;
        }

        void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(this); return; }
            Instance = this;
        }

        void OnDestroy()
        {
            if (Instance != this) return;
            Leave();
            if (_prepared != null)
            {
                _prepared.OnClientConnectedCallback -= HandleClientConnected;
                _prepared.OnClientDisconnectCallback -= HandleClientDisconnected;
            }
            Instance = null;
        }

        /// <summary>True while the hosted session is up, or while this client is connected to one.</summary>
        public bool IsConnected
        {
            get
            {
                var manager = NetworkManager.Singleton;
                if (Role == NetRole.Offline || manager == null || !manager.IsListening) return false;
                return Role == NetRole.Host ? manager.IsServer : manager.IsConnectedClient;
            }
        }

        /// <summary>Everyone in the session, the host included. Clients read the host's count from the game state.</summary>
        public int ConnectedPlayers
        {
            get
            {
                var manager = NetworkManager.Singleton;
                if (Role == NetRole.Offline || manager == null || !manager.IsListening) return 0;
                if (manager.IsServer) return manager.ConnectedClientsIds.Count;
                var state = NetworkGameState.Instance;
                return state != null ? state.PlayerCount : 0;
            }
        }

        /// <summary>
        /// Hosts directly on <paramref name="port"/>, listening on every interface so the same
        /// Wi-Fi, a VPN or a forwarded port can all reach it.
        /// </summary>
        public bool HostWifi(ushort port)
        {
            Leave();
            LastError = string.Empty;

            var manager = Prepare();
            Transport(manager).SetConnectionData("127.0.0.1", port, "0.0.0.0");
            _port = port;
            _viaRelay = false;
            return StartHost(manager, "Could not open UDP " + port + " for hosting. Another program may be using it.");
        }

        /// <summary>Books a relay, then hosts through it. The outcome is in <see cref="Relay"/>.</summary>
        public IEnumerator HostViaRelay(int maxPlayers) =>
            ViaRelay(transport => _relay.Host(transport, maxPlayers), manager => StartHost(manager, "Could not start hosting through the relay."));

        /// <summary>Joins the host a friend code points at.</summary>
        public bool JoinWithFriendCode(string code)
        {
            FriendCode.TryDecode(code, out string address, out ushort port);
            return JoinWifi(address, port);
        }

        /// <summary>Joins a host directly by its IPv4 address. Whether it answers shows up through Role and IsConnected.</summary>
        public bool JoinWifi(string address, ushort port)
        {
            Leave();
            LastError = string.Empty;

            IPAddress parsed;
            if (string.IsNullOrEmpty(address) || !IPAddress.TryParse(address.Trim(), out parsed)
                || parsed.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            {
                LastError = "That is not an IP address. It should look like 192.168.1.20.";
                return false;
            }

            var manager = Prepare();
            Transport(manager).SetConnectionData(parsed.ToString(), port);
            _port = port;
            _viaRelay = false;
            return StartClient(manager);
        }

        /// <summary>Resolves a relay join code, then connects through the relay.</summary>
        public IEnumerator JoinViaRelay(string code) => ViaRelay(transport => _relay.Join(transport, code), StartClient);

        /// <summary>Books or resolves the relay with <paramref name="book"/>, then starts through it unless Leave came first.</summary>
        IEnumerator ViaRelay(System.Func<UnityTransport, IEnumerator> book, System.Func<NetworkManager, bool> start)
        {
            Leave();
            LastError = string.Empty;
            int attempt = _attempt;

            var manager = Prepare();
            yield return book(Transport(manager));
            if (attempt != _attempt) yield break;

            if (_relay.State != RelayLink.Status.Ready)
            {
                LastError = _relay.Detail;
                yield break;
            }

            _viaRelay = true;
            start(manager);
        }

        /// <summary>
        /// Every address a friend could dial this host on, each with its friend code: the machine's
        /// own addresses, then the public one once the gateway has found it.
        /// </summary>
        public List<HostAddress> GetHostOptions()
        {
            if (_gateway == null && Role == NetRole.Host && !_viaRelay)
            {
                IPAddress local = FriendCode.FindLocalAddress();
                if (local != null)
                {
                    _gateway = new InternetGateway();
                    _gateway.Begin(local.ToString(), _port);
                }
            }

            if (_options == null || Time.unscaledTime - _optionsAt >= OptionsRefreshInterval)
            {
                _options = HostAddresses.Enumerate();
                _optionsAt = Time.unscaledTime;
            }

            var options = new List<HostAddress>(_options.Count + 1);
            bool publicListed = false;
            string publicAddress = _gateway != null ? _gateway.PublicAddress : null;
            for (int i = 0; i < _options.Count; i++)
            {
                HostAddress option = _options[i];
                option.Code = FriendCode.Encode(option.Address, _port);
                options.Add(option);
                if (option.Address == publicAddress) publicListed = true;
            }

            if (!string.IsNullOrEmpty(publicAddress) && !publicListed)
            {
                HostAddress internet = new HostAddress();
                internet.Address = publicAddress;
                internet.Kind = AddressKind.Internet;
                internet.Label = "INTERNET";
                internet.Advice = _gateway.Detail;
                internet.Code = FriendCode.Encode(publicAddress, _port);
                options.Add(internet);
            }
            return options;
        }

        /// <summary>Ends whatever is running and gives back the port mapping. Does nothing when idle.</summary>
        public void Leave()
        {
            _attempt++;
            if (_gateway != null)
            {
                _gateway.Release();
                _gateway = null;
            }
            _relay.Reset();
            _viaRelay = false;
            _joined = false;
            _options = null;
            Role = NetRole.Offline;

            var manager = NetworkManager.Singleton;
            if (manager != null && manager.IsListening)
            {
                manager.Shutdown();
            }
        }

        NetworkManager Prepare()
        {
            var manager = NetworkManager.Singleton;
            if (manager == null)
            {
                var go = new GameObject("~Network Manager");
                DontDestroyOnLoad(go);
                go.AddComponent<UnityTransport>();
                manager = go.AddComponent<NetworkManager>();
            }

            if (_prepared != manager)
            {
                _prepared = manager;
                manager.NetworkConfig.NetworkTransport = Transport(manager);
                manager.OnClientConnectedCallback += HandleClientConnected;
                manager.OnClientDisconnectCallback += HandleClientDisconnected;
                RegisterPrefabs(manager);
            }
            return manager;
        }

        static UnityTransport Transport(NetworkManager manager)
        {
            var transport = manager.GetComponent<UnityTransport>();
            if (transport == null) transport = manager.gameObject.AddComponent<UnityTransport>();
            return transport;
        }

        void RegisterPrefabs(NetworkManager manager)
        {
            _statePrefab = null;
            var manifest = NetworkPrefabManifest.Load();
            if (manifest == null)
            {
                Debug.LogWarning("[NetworkGameSession] No Net/NetworkPrefabManifest in Resources; nothing can be spawned over the network.");
                return;
            }

            foreach (var prefab in manifest.prefabs)
            {
                if (prefab == null) continue;
                manager.AddNetworkPrefab(prefab);
                if (prefab.GetComponent<NetworkPlayer>() != null) manager.NetworkConfig.PlayerPrefab = prefab;
                if (prefab.GetComponent<NetworkGameState>() != null) _statePrefab = prefab;
            }
        }

        bool StartHost(NetworkManager manager, string failure)
        {
            if (!manager.StartHost())
            {
                LastError = failure;
                return false;
            }
            Role = NetRole.Host;

            // The roster, scores and lives every peer reads. The host's own player may have spawned
            // before it, so the host's row is made here.
            if (_statePrefab != null && NetworkGameState.Instance == null)
            {
                Instantiate(_statePrefab).GetComponent<NetworkObject>().Spawn();
            }
            if (NetworkGameState.Instance != null)
            {
                NetworkGameState.Instance.EnsureRow(manager.LocalClientId, PlayerIdentity.Name);
            }
            return true;
        }

        bool StartClient(NetworkManager manager)
        {
            if (!manager.StartClient())
            {
                LastError = "Could not start the connection.";
                return false;
            }
            Role = NetRole.Client;
            return true;
        }

        void HandleClientConnected(ulong clientId)
        {
            var manager = NetworkManager.Singleton;
            if (manager != null && clientId == manager.LocalClientId) _joined = true;
        }

        /// <summary>
        /// A guest leaving a host changes only the count. This machine being cut off ends the
        /// session and says why; a join that never got through leaves the wording to the page.
        /// </summary>
        void HandleClientDisconnected(ulong clientId)
        {
            var manager = NetworkManager.Singleton;
            if (Role == NetRole.Offline || manager == null) return;
            if (Role == NetRole.Host && clientId != manager.LocalClientId) return;

            if (!string.IsNullOrEmpty(manager.DisconnectReason)) LastError = manager.DisconnectReason;
            else if (Role == NetRole.Host) LastError = "The session stopped.";
            else if (_joined) LastError = "Lost the connection to the host.";
            Role = NetRole.Offline;
            _joined = false;
        }
    }
}
