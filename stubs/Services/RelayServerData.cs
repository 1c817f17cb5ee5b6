// Stand-in of Unity Transport's relay settings (Unity.Networking.Transport.Relay.RelayServerData): carries the
// endpoint picked from an allocation to UnityTransport.SetRelayServerData (the Netcode stand-in reads it).
using System;
using System.Runtime.CompilerServices;
using Unity.Services.Relay.Models;

[assembly: InternalsVisibleTo("Unity.Netcode")]

namespace Unity.Networking.Transport.Relay
{
    public struct RelayServerData
    {
        internal readonly string Address;
        internal readonly ushort Port;
        internal readonly bool IsHost;

        public readonly bool IsSecure;

        public RelayServerData(Allocation allocation, string connectionType)
            : this(allocation != null ? allocation.ServerEndpoints : null, connectionType, true)
        {
        }

        public RelayServerData(JoinAllocation allocation, string connectionType)
            : this(allocation != null ? allocation.ServerEndpoints : null, connectionType, false)
        {
        }

        /// <summary>
        /// Keeps only the chosen endpoint's host, port and secure flag; Unity Transport's struct
        /// also carries the allocation id, connection data and HMAC key.
        /// </summary>
        RelayServerData(System.Collections.Generic.List<RelayServerEndpoint> endpoints, string connectionType, bool isHost)
        {
            if (endpoints == null) throw new ArgumentNullException("allocation");
            RelayServerEndpoint match = null;
            foreach (var e in endpoints)
                if (e != null && string.Equals(e.ConnectionType, connectionType, StringComparison.OrdinalIgnoreCase))
                    match = e;
            if (match == null)
                throw new ArgumentException("Invalid connection type: " + connectionType + ". Must be udp, dtls, ws or wss.");
            Address = match.Host;
            Port = (ushort)match.Port;
            IsHost = isHost;
            IsSecure = match.Secure;
        }
    }
}
