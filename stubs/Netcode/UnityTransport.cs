// Stand-in of Unity Transport for Netcode (Unity.Netcode.Transports.UTP.UnityTransport), carried over LiteNetLib UDP.
// SetConnectionData picks the endpoint; SetRelayServerData points at the endpoint the Relay stand-in booked.
// Polled on the main thread by NetworkManager.Update.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using LiteNetLib;
using LiteNetLib.Utils;
using Unity.Networking.Transport.Relay;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Empty here, unlike the library's NetworkTransport, which declares abstract members such as
    /// StartServer, StartClient, Send, Shutdown and GetCurrentRtt for every transport to implement.
    /// </summary>
    public abstract class NetworkTransport : MonoBehaviour
    {
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport, ILiteNetEventListener
    {
        [Serializable]
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777 };

        // Unity Transport's defaults: a connection attempt is retried every ConnectTimeoutMS, MaxConnectAttempts times.
        public int MaxConnectAttempts = 60;
        public int ConnectTimeoutMS = 1000;
        public int DisconnectTimeoutMS = 30000;

        const string ConnectionKey = "VRShooter.Netcode";

        [NonSerialized] bool m_UseRelay;
        [NonSerialized] RelayServerData m_Relay;
        [NonSerialized] LiteNetManager m_Net;
        [NonSerialized] bool m_IsServer;
        [NonSerialized] readonly Dictionary<int, LiteNetPeer> m_Peers = new Dictionary<int, LiteNetPeer>();

        internal Action<int> PeerConnected;
        internal Action<int, string> PeerDisconnected;
        internal Action<int, byte[]> DataReceived;

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port, ServerListenAddress = listenAddress };
            m_UseRelay = false;
        }

        public void SetRelayServerData(RelayServerData serverData)
        {
            m_Relay = serverData;
            m_UseRelay = true;
        }

        LiteNetManager NewManager()
        {
            return new LiteNetManager(this)
            {
                UnsyncedEvents = false,
                AutoRecycle = true,
                IPv6Enabled = false,
                ReconnectDelay = Math.Max(1, ConnectTimeoutMS),
                MaxConnectAttempts = Math.Max(1, MaxConnectAttempts),
                DisconnectTimeout = Math.Max(100, DisconnectTimeoutMS)
            };
        }

        /// <summary>
        /// Internal here, and it reports failure text through the out parameter. The library's
        /// StartServer and StartClient are public overrides that return only a bool.
        /// </summary>
        internal bool StartServer(out string error)
        {
            error = null;
            string listen;
            ushort port;
            // With relay data, the host here binds directly to the booked relay address and port.
            // The real Unity Transport instead binds locally and exchanges traffic through the
            // Relay server.
            if (m_UseRelay)
            {
                listen = m_Relay.Address;
                port = m_Relay.Port;
            }
            else
            {
                listen = string.IsNullOrEmpty(ConnectionData.ServerListenAddress) ? ConnectionData.Address : ConnectionData.ServerListenAddress;
                port = ConnectionData.Port;
            }

            if (!IPAddress.TryParse(listen ?? "", out var address) || address.AddressFamily != AddressFamily.InterNetwork)
            {
                error = "Invalid network endpoint: " + listen + ":" + port + ".";
                return false;
            }

            m_Net = NewManager();
            m_IsServer = true;
            bool started;
            try { started = m_Net.Start(address, IPAddress.IPv6Any, port); }
            catch (Exception e) { started = false; error = e.Message; }
            if (!started)
            {
                error = "Server failed to bind to " + listen + ":" + port + (error != null ? " (" + error + ")" : "") + ". Is the port already in use?";
                Stop();
                return false;
            }
            return true;
        }

        internal bool StartClient(out string error)
        {
            error = null;
            string host = m_UseRelay ? m_Relay.Address : ConnectionData.Address;
            ushort port = m_UseRelay ? m_Relay.Port : ConnectionData.Port;
            if (!IPAddress.TryParse(host ?? "", out var address) || address.AddressFamily != AddressFamily.InterNetwork || port == 0)
            {
                error = "Invalid network endpoint: " + host + ":" + port + ".";
                return false;
            }

            m_Net = NewManager();
            m_IsServer = false;
            if (!m_Net.Start())
            {
                error = "Client failed to open a socket.";
                Stop();
                return false;
            }
            var peer = m_Net.Connect(new IPEndPoint(address, port), ConnectionKey);
            if (peer == null)
            {
                error = "Client failed to connect to " + host + ":" + port + ".";
                Stop();
                return false;
            }
            m_Peers[peer.Id] = peer;
            return true;
        }

        internal void Poll()
        {
            m_Net?.PollEvents();
        }

        internal void Send(int peerId, NetDataWriter message, DeliveryMethod delivery)
        {
            if (m_Net == null) return;
            if (m_Peers.TryGetValue(peerId, out var peer) && peer.ConnectionState == ConnectionState.Connected)
                peer.Send(message, delivery);
        }

        internal void Stop()
        {
            var net = m_Net;
            m_Net = null;
            m_Peers.Clear();
            if (net != null)
            {
                try { net.Stop(true); }
                catch (Exception e) { Debug.LogWarning("[UnityTransport] " + e.Message); }
            }
        }

        void OnDestroy()
        {
            Stop();
        }

        // ---- LiteNetLib events (delivered inside Poll, on the main thread) ----

        void ILiteNetEventListener.OnConnectionRequest(LiteConnectionRequest request)
        {
            if (m_IsServer) request.AcceptIfKey(ConnectionKey);
            else request.Reject();
        }

        void ILiteNetEventListener.OnPeerConnected(LiteNetPeer peer)
        {
            m_Peers[peer.Id] = peer;
            PeerConnected?.Invoke(peer.Id);
        }

        void ILiteNetEventListener.OnPeerDisconnected(LiteNetPeer peer, DisconnectInfo info)
        {
            m_Peers.Remove(peer.Id);
            PeerDisconnected?.Invoke(peer.Id, Describe(info));
        }

        void ILiteNetEventListener.OnNetworkReceive(LiteNetPeer peer, NetPacketReader reader, DeliveryMethod deliveryMethod)
        {
            var data = reader.GetRemainingBytes();
            DataReceived?.Invoke(peer.Id, data);
        }

        void ILiteNetEventListener.OnNetworkLatencyUpdate(LiteNetPeer peer, int latency) { }

        void ILiteNetEventListener.OnPeerAddressChanged(LiteNetPeer peer, IPEndPoint previousAddress) { }

        void ILiteNetEventListener.OnMessageDelivered(LiteNetPeer peer, object userData) { }

        static string Describe(DisconnectInfo info)
        {
            switch (info.Reason)
            {
                case DisconnectReason.ConnectionFailed: return "Failed to connect to server.";
                case DisconnectReason.Timeout: return "The connection timed out.";
                case DisconnectReason.RemoteConnectionClose: return "Disconnected by the other side.";
                case DisconnectReason.ConnectionRejected: return "The server rejected the connection.";
                default: return "Disconnected (" + info.Reason + ").";
            }
        }
    }
}
