// Stand-in of a public STUN server (RFC 5389), on loopback: answers a Binding request with a Binding success
// response carrying XOR-MAPPED-ADDRESS, the address the request came from as the server saw it (or, standing
// in for a router's address translation, the public address it was given).
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace VRShooter.NetServers
{
    public sealed class StunServer : IDisposable
    {
        readonly UdpClient _socket;
        readonly IPAddress _mapped;
        volatile bool _stopped;

        public int Port => ((IPEndPoint)_socket.Client.LocalEndPoint).Port;
        public event Action<string> Log;

        public StunServer(string mappedAddress = null, int port = 0)
        {
            _mapped = string.IsNullOrEmpty(mappedAddress) ? null : IPAddress.Parse(mappedAddress);
            _socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            new Thread(Serve) { IsBackground = true, Name = "STUN" }.Start();
        }

        void Serve()
        {
            while (!_stopped)
            {
                try
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] request = _socket.Receive(ref from);
                    // A Binding request (0x0001) with the magic cookie 0x2112A442.
                    if (request.Length < 20 || request[0] != 0x00 || request[1] != 0x01
                        || request[4] != 0x21 || request[5] != 0x12 || request[6] != 0xA4 || request[7] != 0x42) continue;
                    byte[] address = (_mapped ?? from.Address.MapToIPv4()).GetAddressBytes();
                    var reply = new byte[32];
                    reply[0] = 0x01; reply[1] = 0x01;                       // Binding success response
                    reply[3] = 12;                                          // one 12-byte attribute
                    Buffer.BlockCopy(request, 4, reply, 4, 16);             // cookie and transaction id
                    reply[20] = 0x00; reply[21] = 0x20; reply[23] = 8;      // XOR-MAPPED-ADDRESS, 8 bytes
                    reply[25] = 0x01;                                       // IPv4
                    reply[26] = (byte)((from.Port >> 8) ^ 0x21);
                    reply[27] = (byte)((from.Port & 0xFF) ^ 0x12);
                    for (int i = 0; i < 4; i++) reply[28 + i] = (byte)(address[i] ^ reply[4 + i]);
                    _socket.Send(reply, reply.Length, from);
                    Log?.Invoke("Binding " + from + " -> " + new IPAddress(address) + ":" + from.Port);
                }
                catch (Exception) when (_stopped) { return; }
                catch (SocketException) { }
            }
        }

        public void Dispose()
        {
            _stopped = true;
            _socket.Close();
        }
    }
}
