using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;

namespace VRShooter.Net
{
    /// <summary>
    /// Lets a host show up from the open internet without the player doing a
    /// router tour, and works out the external address a friend has to type.
    ///
    /// That works only if the hosting machine is reachable on its game port
    /// over UDP from the outside, which a typical home connection is not -
    /// the router discards the packet. Two ways are tried:
    ///
    ///   * UPnP IGD (SSDP discovery then AddPortMapping over HTTP/SOAP) asks
    ///     the router to forward the port itself and reports its external
    ///     address. This is tried first.
    ///   * STUN (RFC 5389, a plain UDP binding request) reads back the public
    ///     address the router stamped on our packet. Nothing is opened; it is
    ///     only used when UPnP gave no routable address.
    ///
    /// Neither is safe to depend on: carrier-grade NAT gives no
    /// port-forwarding at all, and a router may refuse a mapping. So the
    /// result is a Status the UI can describe rather than something assumed
    /// to work. Every call is bounded in time - discovery, connect and
    /// receive all timeout - so the worker never hangs.
    /// </summary>
    public sealed class InternetGateway
    {
        public enum Status
        {
            Idle,
            Working,
            /// <summary>Port open (or confirmed reachable) - give out the code.</summary>
            Ready,
            /// <summary>UPnP refused, or only opened a router behind another: someone has to forward by hand.</summary>
            NeedsManualForward,
            Failed
        }

        /// <summary>
        /// Volatile because the worker thread writes these fields while the UI thread polls them
        /// through the properties.
        /// </summary>
        private volatile Status _state = Status.Idle;
        private volatile string _publicAddress;
        private volatile string _detail = "";
        private volatile bool _portOpen;
        private Thread _worker;
        private volatile string _controlUrl;
        private volatile string _serviceType;
        private string _localAddress;
        private ushort _port;

        public Status State { get { return _state; } }
        public string PublicAddress { get { return _publicAddress; } }
        public bool PortForwarded { get { return _portOpen; } }
        public string Detail { get { return _detail; } }

        // SSDP is deliberately tiny: an M-SEARCH multicast to
        // 239.255.255.250:1900, the router answers with its description URL.
        private const string DeviceSearchTarget = "urn:schemas-upnp-org:device:InternetGatewayDevice:1";
        private const string MappingDescription = "INFEST Co-op";

        /// <summary>
        /// Figures out our public address and asks the router to open
        /// <paramref name="port"/>/UDP for us. <paramref name="localAddress"/>
        /// is the LAN address the router is supposed to forward to.
        /// </summary>
        public void Begin(string localAddress, ushort port)
        {
            // A second call while a lookup is still running is ignored, so only one worker ever
            // writes the state at a time.
            if (_worker != null && _worker.IsAlive) return;
            _localAddress = localAddress;
            _port = port;
            // State is reset before the thread starts, so the UI never sees the previous run's
            // Ready or address while the new one is working.
            _state = Status.Working;
            _detail = "Asking your router to open a path...";
            _publicAddress = null;
            _portOpen = false;

            _worker = new Thread(Run);
            _worker.IsBackground = true;
            _worker.Name = "INFEST Internet Gateway";
            _worker.Start();
        }

        /// <summary>
        /// Closes the port mapping again when the host finishes, so a stale
        /// forward does not linger in the router. Best effort and silent.
        /// </summary>
        public void Release()
        {
            // The endpoint and port are copied before they are cleared, so the background delete
            // still has them after the fields are reset.
            string control = _controlUrl;
            string service = _serviceType;
            ushort port = _port;
            _controlUrl = null;
            _portOpen = false;
            _state = Status.Idle;
            // Nothing to undo when UPnP never found a control URL, for example when the address
            // came from STUN or the machine was direct.
            if (string.IsNullOrEmpty(control)) return;

            // Fire and forget - a dying router must not hold the menu.
            Thread t = new Thread(() =>
            {
                try
                {
                    string body =
                        "<u:DeletePortMapping xmlns:u=\"" + service + "\">" +
                        "<NewRemoteHost></NewRemoteHost>" +
                        "<NewExternalPort>" + port + "</NewExternalPort>" +
                        "<NewProtocol>UDP</NewProtocol></u:DeletePortMapping>";
                    SoapCall(control, service, "DeletePortMapping", body);
                }
                catch (Exception) { }
            });
            // Background, so an unanswered router never keeps the process alive on exit.
            t.IsBackground = true;
            t.Start();
        }

        private void Run()
        {
            string publicFromUpnp = null;
            try { publicFromUpnp = TryUpnp(); }
            catch (Exception ex) { Debug.LogWarning("[InternetGateway] UPnP failed: " + ex.Message); }

            string address = publicFromUpnp;

            // STUN runs when UPnP gave no address, or the address the router
            // reports is itself private (as on a carrier-grade NAT line).
            if (string.IsNullOrEmpty(address) || !IsRoutable(address))
            {
                try { address = TryStun(); }
                catch (Exception ex) { Debug.LogWarning("[InternetGateway] STUN failed: " + ex.Message); }
            }

            // Release came while the router or STUN was still being asked: give back what was
            // mapped since, and leave the state Idle.
            if (_state != Status.Working)
            {
                Release();
                return;
            }

            if (string.IsNullOrEmpty(address) || !IsRoutable(address))
            {
                _state = Status.Failed;
                _detail = "Could not work out your internet address - your provider may put you behind their own router. You can still play with anyone on the same Wi-Fi.";
                return;
            }

            _publicAddress = address;

            // An ordinal string compare. This case holds only when the LAN address given to Begin
            // is itself the public one.
            if (string.Equals(address, _localAddress, StringComparison.Ordinal))
            {
                // No router in between at all - the machine is directly on the
                // internet.
                _state = Status.Ready;
                _detail = "This machine is on the internet directly - no port forwarding needed. " +
                          "If a friend cannot get in, allow the game through your firewall on UDP " + _port + ".";
                _portOpen = true;
                return;
            }

            // Reached only with a routable address that differs from the local one. Ready here
            // means the router accepted the mapping and is itself the one on the internet. A router
            // that reports a private address sits behind a second one, which STUN saw and which
            // opened nothing.
            if (_portOpen && (string.IsNullOrEmpty(publicFromUpnp) || IsRoutable(publicFromUpnp)))
            {
                _state = Status.Ready;
                _detail = "Your router opened UDP " + _port + " by itself. This code works from anywhere.";
                return;
            }

            _state = Status.NeedsManualForward;
            _detail = (_portOpen ? "Your router opened UDP " + _port + ", but a second router in front of it did not. "
                                 : "Your router would not open the port automatically. ") +
                      "Forward UDP " + _port + " to " + (_portOpen ? publicFromUpnp : _localAddress) + " in its settings and this code works from anywhere.";
        }

        /// <summary>True for an address a friend on another network could actually dial.</summary>
        public static bool IsRoutable(string address)
        {
            IPAddress ip;
            if (!IPAddress.TryParse(address, out ip)) return false;
            byte[] b = ip.GetAddressBytes();
            // Only 4-byte (IPv4) addresses can be routable; any IPv6 address returns false.
            if (b.Length != 4) return false;
            if (b[0] == 10) return false;                                  // 10.0.0.0/8
            if (b[0] == 127) return false;                                 // loopback
            if (b[0] == 169 && b[1] == 254) return false;                  // link-local
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return false;     // 172.16/12
            if (b[0] == 192 && b[1] == 168) return false;                  // 192.168/16
            if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return false;    // 100.64/10 carrier grade
            if (b[0] == 0) return false;
            return true;
        }

        // ---------------------------------------------------------------
        // UPnP
        // ---------------------------------------------------------------

        private string TryUpnp()
        {
            string location = DiscoverGateway();
            if (string.IsNullOrEmpty(location)) return null;

            string description = HttpGet(location);
            if (string.IsNullOrEmpty(description)) return null;

            string serviceType;
            string controlUrl;
            if (!FindConnectionService(description, out serviceType, out controlUrl)) return null;

            // Stored before the mapping is attempted, so Release can send DeletePortMapping for
            // whatever was requested even if the add call's answer was lost.
            _serviceType = serviceType;
            _controlUrl = ResolveUrl(location, controlUrl);

            // Remote host left blank to mean "anyone" - that is what a
            // listen-server wants.
            string addBody =
                "<u:AddPortMapping xmlns:u=\"" + serviceType + "\">" +
                "<NewRemoteHost></NewRemoteHost>" +
                "<NewExternalPort>" + _port + "</NewExternalPort>" +
                "<NewProtocol>UDP</NewProtocol>" +
                "<NewInternalPort>" + _port + "</NewInternalPort>" +
                "<NewInternalClient>" + _localAddress + "</NewInternalClient>" +
                "<NewEnabled>1</NewEnabled>" +
                "<NewPortMappingDescription>" + MappingDescription + "</NewPortMappingDescription>" +
                // Lease duration 0 = until removed / router default. Some
                // routers only allow a bounded lease; a second attempt below
                // retries with one if the indefinite request fails.
                "<NewLeaseDuration>0</NewLeaseDuration>" +
                "</u:AddPortMapping>";

            try
            {
                string response = SoapCall(_controlUrl, serviceType, "AddPortMapping", addBody);
                if (response == null)
                {
                    // The retry asks for a 7200 s (two hour) lease instead of an indefinite one.
                    // It runs only when the first request got a non-200 or no answer.
                    string bounded = addBody.Replace(
                        "<NewLeaseDuration>0</NewLeaseDuration>",
                        "<NewLeaseDuration>7200</NewLeaseDuration>");
                    response = SoapCall(_controlUrl, serviceType, "AddPortMapping", bounded);
                }
                // _portOpen is written here on the worker thread, and Run reads it afterwards on
                // the same thread to choose between Ready and NeedsManualForward.
                _portOpen = response != null;
            }
            catch (Exception)
            {
                _portOpen = false;
            }

            string asking =
                "<u:GetExternalIPAddress xmlns:u=\"" + serviceType + "\">" +
                "</u:GetExternalIPAddress>";
            // The external address is requested even when the mapping failed. The address is still
            // useful for the manual-forward message.
            string ipResponse = SoapCall(_controlUrl, serviceType, "GetExternalIPAddress", asking);
            return ExtractTag(ipResponse, "NewExternalIPAddress");
        }

        private static string DiscoverGateway()
        {
            const string message =
                "M-SEARCH * HTTP/1.1\r\n" +
                "HOST: 239.255.255.250:1900\r\n" +
                "MAN: \"ssdp:discover\"\r\n" +
                "MX: 2\r\n" +
                "ST: " + DeviceSearchTarget + "\r\n" +
                "\r\n";
            byte[] payload = Encoding.ASCII.GetBytes(message);

            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                // Bound explicitly because routers answer to whatever port we
                // sent from.
                socket.Bind(new IPEndPoint(IPAddress.Any, 0));
                // This is shorter than the 1.5 s window, so a silent network gives up on this
                // round after one timeout rather than spinning.
                socket.ReceiveTimeout = 1200;
                IPEndPoint group = IPEndPoint.Parse(Environment.GetEnvironmentVariable("VRSHOOTER_SSDP") ?? "239.255.255.250:1900");

                // Routers drop a packet now and then - send it a few times.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    try { socket.SendTo(payload, group); }
                    catch (Exception) { return null; }

                    byte[] buffer = new byte[4096];
                    DateTime end = DateTime.UtcNow.AddMilliseconds(1500);
                    while (DateTime.UtcNow < end)
                    {
                        try
                        {
                            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                            int length = socket.ReceiveFrom(buffer, ref from);
                            // A zero-length datagram carries nothing to parse and is ignored.
                            if (length <= 0) continue;
                            string reply = Encoding.ASCII.GetString(buffer, 0, length);
                            string location = ReadHeader(reply, "LOCATION");
                            if (!string.IsNullOrEmpty(location)) return location;
                        }
                        catch (SocketException)
                        {
                            // A receive timeout (1.2 s) throws SocketException. That ends the
                            // current listening round and goes on to the next send.
                            break;
                        }
                    }
                }
            }
            return null;
        }

        private static string ReadHeader(string message, string header)
        {
            // Splits on '\n' and trims, so both CRLF and bare LF replies parse. Header names match
            // case-insensitively; the first match wins.
            string[] lines = message.Split('\n');
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                int colon = line.IndexOf(':');
                // colon <= 0 skips the status line's lack of a key and any line that starts with
                // ':'.
                if (colon <= 0) continue;
                string key = line.Substring(0, colon).Trim();
                if (!string.Equals(key, header, StringComparison.OrdinalIgnoreCase)) continue;
                return line.Substring(colon + 1).Trim();
            }
            return null;
        }

        private static bool FindConnectionService(string xml, out string serviceType, out string controlUrl)
        {
            // Prefer WANIPConnection v2, then v1, then PPP - first control URL
            // that follows a connection service type wins.
            string[] preferred = new string[]
            {
                "urn:schemas-upnp-org:service:WANIPConnection:2",
                "urn:schemas-upnp-org:service:WANIPConnection:1",
                "urn:schemas-upnp-org:service:WANPPPConnection:1"
            };
            foreach (string type in preferred)
            {
                int at = xml.IndexOf(type, StringComparison.OrdinalIgnoreCase);
                if (at < 0) continue;
                // The controlURL search starts at the service type's position. This pairs a
                // service with the first control URL that follows it in the description, not the
                // device's first one.
                int controlAt = xml.IndexOf("<controlURL>", at, StringComparison.OrdinalIgnoreCase);
                if (controlAt < 0) continue;
                int controlEnd = xml.IndexOf("</controlURL>", controlAt, StringComparison.OrdinalIgnoreCase);
                if (controlEnd < 0) continue;
                controlAt += "<controlURL>".Length;
                serviceType = type;
                controlUrl = xml.Substring(controlAt, controlEnd - controlAt).Trim();
                return true;
            }
            serviceType = null;
            controlUrl = null;
            return false;
        }

        private static string ResolveUrl(string baseUrl, string path)
        {
            if (string.IsNullOrEmpty(path)) return baseUrl;
            if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return path;
            Uri root = new Uri(baseUrl);
            if (!path.StartsWith("/")) path = "/" + path;
            // Relative control URLs are resolved against the host and port of the description URL
            // only. The description's own path is dropped, and a leading "/" is added when
            // missing.
            return "http://" + root.Host + ":" + root.Port + path;
        }

        private static string ExtractTag(string xml, string tag)
        {
            if (string.IsNullOrEmpty(xml)) return null;
            int start = xml.IndexOf("<" + tag + ">", StringComparison.OrdinalIgnoreCase);
            if (start < 0) return null;
            int end = xml.IndexOf("</" + tag + ">", start, StringComparison.OrdinalIgnoreCase);
            if (end < 0) return null;
            // Skips "<", the tag and ">". For NewExternalIPAddress (17 chars), start moves on by
            // 19.
            start += tag.Length + 2;
            return xml.Substring(start, end - start).Trim();
        }

        // ---------------------------------------------------------------
        // Minimal HTTP over a raw socket - a router's control plane is
        // plain HTTP.
        // ---------------------------------------------------------------

        private static string HttpGet(string url)
        {
            Uri uri = new Uri(url);
            string request =
                "GET " + uri.PathAndQuery + " HTTP/1.1\r\n" +
                "HOST: " + uri.Host + ":" + uri.Port + "\r\n" +
                "CONNECTION: close\r\n" +
                "USER-AGENT: INFEST/1.0 UPnP/1.1\r\n" +
                "\r\n";
            return Exchange(uri.Host, uri.Port, Encoding.ASCII.GetBytes(request));
        }

        private static string SoapCall(string controlUrl, string serviceType, string action, string body)
        {
            Uri uri = new Uri(controlUrl);
            string envelope =
                "<?xml version=\"1.0\"?>" +
                "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
                "s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">" +
                "<s:Body>" + body + "</s:Body></s:Envelope>";
            byte[] envelopeBytes = Encoding.UTF8.GetBytes(envelope);

            string head =
                "POST " + uri.PathAndQuery + " HTTP/1.1\r\n" +
                "HOST: " + uri.Host + ":" + uri.Port + "\r\n" +
                "CONTENT-TYPE: text/xml; charset=\"utf-8\"\r\n" +
                "CONTENT-LENGTH: " + envelopeBytes.Length + "\r\n" +
                "SOAPACTION: \"" + serviceType + "#" + action + "\"\r\n" +
                "CONNECTION: close\r\n" +
                "\r\n";
            byte[] headBytes = Encoding.ASCII.GetBytes(head);

            byte[] request = new byte[headBytes.Length + envelopeBytes.Length];
            Buffer.BlockCopy(headBytes, 0, request, 0, headBytes.Length);
            Buffer.BlockCopy(envelopeBytes, 0, request, headBytes.Length, envelopeBytes.Length);
            return Exchange(uri.Host, uri.Port, request);
        }

        private static string Exchange(string host, int port, byte[] request)
        {
            try
            {
                using (System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient())
                {
                    IAsyncResult open = client.BeginConnect(host, port, null, null);
                    // BeginConnect with a 2.5 s wait is used because a plain Connect would block
                    // for the OS timeout on a dead gateway.
                    if (!open.AsyncWaitHandle.WaitOne(2500)) return null;
                    client.EndConnect(open);
                    client.SendTimeout = 3000;
                    client.ReceiveTimeout = 4000;

                    using (System.Net.Sockets.NetworkStream stream = client.GetStream())
                    {
                        stream.Write(request, 0, request.Length);
                        stream.Flush();

                        byte[] buffer = new byte[4096];
                        List<byte> collected = new List<byte>(8192);
                        int read;
                        // Reads until the router closes the connection, which the "CONNECTION:
                        // close" request header asks for. Each Read is bounded by the 4 s receive
                        // timeout; a timeout throws and returns null.
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            for (int i = 0; i < read; i++) collected.Add(buffer[i]);
                        }
                        // The reply is decoded as one string and split at the first blank line,
                        // the end of the HTTP headers. Chunked bodies are not unwrapped, so tags
                        // are found by plain substring search.
                        string raw = Encoding.UTF8.GetString(collected.ToArray());
                        int split = raw.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                        if (split < 0) return null;
                        string headerBlock = raw.Substring(0, split);
                        int firstLine = headerBlock.IndexOf('\r');
                        string status = firstLine > 0 ? headerBlock.Substring(0, firstLine) : headerBlock;
                        // Any status line without " 200" is treated as failure. Callers rely on
                        // null meaning "refused or unreachable", which is what triggers the
                        // bounded-lease retry in TryUpnp.
                        if (status.IndexOf(" 200", StringComparison.Ordinal) < 0) return null;
                        return raw.Substring(split + 4);
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        // ---------------------------------------------------------------
        // STUN (RFC 5389)
        // ---------------------------------------------------------------

        // A few public servers, tried in order - any one of them reached is
        // enough.
        private static readonly string[] StunServers = Environment.GetEnvironmentVariable("VRSHOOTER_STUN")?.Split(',') ?? new string[]
        {
            "stun.l.google.com:19302",
            "stun1.l.google.com:19302",
            "stun.cloudflare.com:3478"
        };

        private static string TryStun()
        {
            foreach (string server in StunServers)
            {
                string address = QueryStun(server);
                if (!string.IsNullOrEmpty(address)) return address;
            }
            return null;
        }

        /// <summary>
        /// Sends one BINDING request on a throwaway socket and reads back the
        /// mapped address.
        /// </summary>
        private static string QueryStun(string server)
        {
            string host;
            int port;
            // LastIndexOf splits on the final colon. A missing or unparsable port falls back to
            // 3478, the standard STUN port.
            int colon = server.LastIndexOf(':');
            if (colon < 0)
            {
                host = server;
                port = 3478;
            }
            else
            {
                host = server.Substring(0, colon);
                if (!int.TryParse(server.Substring(colon + 1), out port)) port = 3478;
            }

            try
            {
                // Prefer IPv4 - the code and the game both speak IPv4 here.
                IPAddress[] all = Dns.GetHostAddresses(host);
                // Only the first IPv4 result is used. A host that resolves to IPv6 only yields
                // null and the next server is tried.
                IPAddress target = null;
                foreach (IPAddress ip in all)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        target = ip;
                        break;
                    }
                }
                if (target == null) return null;

                byte[] request = new byte[20];
                request[0] = 0x00; request[1] = 0x01;          // BINDING request
                request[2] = 0x00; request[3] = 0x00;          // no attributes
                // The RFC 5389 magic cookie. It is also the XOR key that ParseStunAddress reads
                // back from the reply.
                request[4] = 0x21; request[5] = 0x12; request[6] = 0xA4; request[7] = 0x42;

                // Transaction id lets a stray reply be recognised.
                byte[] transaction = new byte[12];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(transaction);
                }
                Buffer.BlockCopy(transaction, 0, request, 8, 12);

                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    socket.ReceiveTimeout = 1500;
                    socket.SendTo(request, new IPEndPoint(target, port));

                    byte[] buffer = new byte[512];
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    // Only one datagram is read. It blocks for at most the 1.5 s receive timeout,
                    // then throws, and the catch turns that into null so the next server is tried.
                    int read = socket.ReceiveFrom(buffer, ref from);
                    // 20 bytes is the fixed STUN header. Anything shorter cannot hold the type,
                    // the cookie and the id that are checked below.
                    if (read < 20) return null;

                    // 0x0101 = success response.
                    if (buffer[0] != 0x01 || buffer[1] != 0x01) return null;

                    // Any reply whose transaction id differs from ours is dropped, even if the
                    // response type matched.
                    for (int i = 0; i < 12; i++)
                    {
                        if (buffer[8 + i] != transaction[i]) return null;
                    }

                    return ParseStunAddress(buffer, read);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string ParseStunAddress(byte[] message, int length)
        {
            int offset = 20;
            while (offset + 4 <= length)
            {
                int type = (message[offset] << 8) | message[offset + 1];
                int size = (message[offset + 2] << 8) | message[offset + 3];
                int value = offset + 4;
                // Stops on an attribute that claims more bytes than were received, so a truncated
                // reply can never index past the buffer.
                if (value + size > length) break;

                // XOR-MAPPED-ADDRESS (0x0020) is what modern servers send; fall
                // back to the older MAPPED-ADDRESS (0x0001) some still do.
                if ((type == 0x0020 || type == 0x0001) && size >= 8)
                {
                    // The value starts with a reserved byte, then the family, then a 2-byte port
                    // and the address. Only family 0x01 (IPv4) is decoded. An IPv6 mapping is
                    // skipped and the scan moves on to the next attribute.
                    int family = message[value + 1];
                    if (family == 0x01)
                    {
                        bool xor = (type == 0x0020);
                        byte[] addr = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            byte b = message[value + 4 + i];
                            // XOR-MAPPED-ADDRESS stores each address byte XORed with the matching
                            // byte of the magic cookie at offsets 4-7 of the header. The reply
                            // echoes the cookie we sent, so reading it from the reply gives the
                            // same key. MAPPED-ADDRESS carries the bytes as they are.
                            addr[i] = xor ? (byte)(b ^ message[4 + i]) : b;
                        }
                        return addr[0] + "." + addr[1] + "." + addr[2] + "." + addr[3];
                    }
                }

                offset = value + size;
                // Attributes are padded to a 4-byte boundary.
                offset += (4 - (size % 4)) % 4;
            }
            return null;
        }
    }
}
