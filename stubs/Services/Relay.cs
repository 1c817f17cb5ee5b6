// Stand-in of Unity Relay (Unity.Services.Relay): no relay server exists. A host's allocation books a free UDP port
// on 127.0.0.1; its join code is written to a small registry in the system temp folder (code -> 127.0.0.1:port and
// the host's process id), so a joining process of this machine is led straight to that host's transport.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Unity.Services.Relay.Models;
using UnityEngine;

namespace Unity.Services.Relay
{
    public enum RelayExceptionReason
    {
        Unknown,
        Unauthorized,
        AllocationNotFound,
        JoinCodeNotFound
    }

    public class RelayServiceException : Exception
    {
        public RelayExceptionReason Reason { get; }

        public RelayServiceException(RelayExceptionReason reason, string message) : base(message)
        {
            Reason = reason;
        }
    }

    public interface IRelayService
    {
        Task<Allocation> CreateAllocationAsync(int maxConnections, string region = null);
        Task<string> GetJoinCodeAsync(Guid allocationId);
        Task<JoinAllocation> JoinAllocationAsync(string joinCode);
    }

    public static class RelayService
    {
        static readonly LocalRelay s_Instance = new LocalRelay();

        public static IRelayService Instance => s_Instance;

        sealed class LocalRelay : IRelayService
        {
            const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            readonly Dictionary<Guid, Allocation> m_Allocations = new Dictionary<Guid, Allocation>();
            readonly System.Random m_Random = new System.Random();

            /// <summary>
            /// The region argument is ignored, where Unity Relay places the allocation in that
            /// region; only the project link is checked, while Unity Relay also requires a player
            /// signed in through Unity Authentication.
            /// </summary>
            public Task<Allocation> CreateAllocationAsync(int maxConnections, string region = null)
            {
                if (string.IsNullOrEmpty(Application.cloudProjectId))
                    return Task.FromException<Allocation>(Unauthorized());
                if (maxConnections < 1 || maxConnections > 100)
                    return Task.FromException<Allocation>(new RelayServiceException(RelayExceptionReason.Unknown,
                        "Bad Request: maxConnections must be between 1 and 100."));

                ushort port = FreeUdpPort();
                var allocation = new Allocation
                {
                    AllocationId = Guid.NewGuid(),
                    ServerEndpoints = Endpoints(port)
                };
                m_Allocations[allocation.AllocationId] = allocation;
                return Task.FromResult(allocation);
            }

            /// <summary>
            /// Unlike Unity Relay, this asks for neither a linked project nor a signed-in player.
            /// </summary>
            public Task<string> GetJoinCodeAsync(Guid allocationId)
            {
                if (!m_Allocations.TryGetValue(allocationId, out var allocation))
                    return Task.FromException<string>(new RelayServiceException(RelayExceptionReason.AllocationNotFound,
                        "Not Found: allocation not found."));

                string code = NewCode();
                Directory.CreateDirectory(RegistryFolder);
                File.WriteAllText(Path.Combine(RegistryFolder, code),
                    "127.0.0.1:" + allocation.ServerEndpoints[0].Port + " " + Environment.ProcessId);
                return Task.FromResult(code);
            }

            public Task<JoinAllocation> JoinAllocationAsync(string joinCode)
            {
                if (string.IsNullOrEmpty(Application.cloudProjectId))
                    return Task.FromException<JoinAllocation>(Unauthorized());

                ushort port;
                if (!TryLookUp(joinCode, out port))
                    return Task.FromException<JoinAllocation>(new RelayServiceException(RelayExceptionReason.JoinCodeNotFound,
                        "Not Found: join code not found."));

                return Task.FromResult(new JoinAllocation { AllocationId = Guid.NewGuid(), ServerEndpoints = Endpoints(port) });
            }

            static RelayServiceException Unauthorized()
            {
                return new RelayServiceException(RelayExceptionReason.Unauthorized,
                    "Unauthorized: this project is not linked to a Unity Cloud project.");
            }

            static string RegistryFolder => Path.Combine(Path.GetTempPath(), "vrshooter-relay");

            static List<RelayServerEndpoint> Endpoints(ushort port)
            {
                return new List<RelayServerEndpoint>
                {
                    new RelayServerEndpoint("udp", RelayServerEndpoint.NetworkOptions.Udp, false, false, "127.0.0.1", port),
                    new RelayServerEndpoint("dtls", RelayServerEndpoint.NetworkOptions.Udp, false, true, "127.0.0.1", port)
                };
            }

            // A code is only good while the host process that booked it is alive.
            static bool TryLookUp(string joinCode, out ushort port)
            {
                port = 0;
                if (string.IsNullOrEmpty(joinCode) || joinCode.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    return false;
                string file = Path.Combine(RegistryFolder, joinCode);
                string[] parts;
                try { parts = File.ReadAllText(file).Trim().Split(' '); }
                catch (IOException) { return false; }
                catch (UnauthorizedAccessException) { return false; }

                if (parts.Length < 2 || !int.TryParse(parts[1], out int pid) || !IsAlive(pid))
                    return false;
                int colon = parts[0].LastIndexOf(':');
                return colon > 0 && ushort.TryParse(parts[0].Substring(colon + 1), out port) && port != 0;
            }

            static bool IsAlive(int pid)
            {
                try
                {
                    using (var p = Process.GetProcessById(pid)) return !p.HasExited;
                }
                catch (ArgumentException) { return false; }
                catch (InvalidOperationException) { return false; }
            }

            string NewCode()
            {
                var chars = new char[6];
                for (int i = 0; i < chars.Length; i++) chars[i] = CodeAlphabet[m_Random.Next(CodeAlphabet.Length)];
                return new string(chars);
            }

            static ushort FreeUdpPort()
            {
                using (var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    probe.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                    return (ushort)((IPEndPoint)probe.LocalEndPoint).Port;
                }
            }
        }
    }
}

namespace Unity.Services.Relay.Models
{
    public class RelayServerEndpoint
    {
        public enum NetworkOptions { Udp, Tcp }

        public RelayServerEndpoint(string connectionType, NetworkOptions network, bool reliable, bool secure, string host, int port)
        {
            ConnectionType = connectionType;
            Network = network;
            Reliable = reliable;
            Secure = secure;
            Host = host;
            Port = port;
        }

        public string ConnectionType { get; }
        public NetworkOptions Network { get; }
        public bool Reliable { get; }
        public bool Secure { get; }
        public string Host { get; }
        public int Port { get; }
    }

    /// <summary>
    /// Unlike Unity Relay's models, these allocations carry no key or connection data, so a
    /// transport gets only an address and a port.
    /// </summary>
    public class Allocation
    {
        public Guid AllocationId { get; set; }
        public List<RelayServerEndpoint> ServerEndpoints { get; set; }
    }

    public class JoinAllocation
    {
        public Guid AllocationId { get; set; }
        public List<RelayServerEndpoint> ServerEndpoints { get; set; }
    }
}
