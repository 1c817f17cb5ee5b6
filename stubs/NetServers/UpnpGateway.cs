// Stand-in of a home router's UPnP Internet Gateway Device, on loopback: answers an SSDP M-SEARCH with the
// address of its description, serves that description, and handles the WANIPConnection:1 actions
// AddPortMapping, GetExternalIPAddress and DeletePortMapping. No port is really forwarded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace VRShooter.NetServers
{
    public sealed class UpnpGateway : IDisposable
    {
        const string Service = "urn:schemas-upnp-org:service:WANIPConnection:1";
        readonly UdpClient _ssdp;
        readonly TcpListener _http;
        readonly string _publicAddress;
        readonly Dictionary<string, string> _mappings = new Dictionary<string, string>();
        volatile bool _stopped;

        /// <summary>"UDP 7777" -> "192.168.1.20:7777", the mappings standing now.</summary>
        public IDictionary<string, string> Mappings { get { lock (_mappings) return new Dictionary<string, string>(_mappings); } }
        public int SsdpPort => ((IPEndPoint)_ssdp.Client.LocalEndPoint).Port;
        public int HttpPort => ((IPEndPoint)_http.LocalEndpoint).Port;
        public event Action<string> Log;

        public UpnpGateway(string publicAddress, int ssdpPort = 0, int httpPort = 0)
        {
            _publicAddress = publicAddress;
            _ssdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, ssdpPort));
            _http = new TcpListener(IPAddress.Loopback, httpPort);
            _http.Start();
            new Thread(AnswerSearches) { IsBackground = true, Name = "UPnP SSDP" }.Start();
            new Thread(ServeHttp) { IsBackground = true, Name = "UPnP HTTP" }.Start();
        }

        void AnswerSearches()
        {
            while (!_stopped)
            {
                try
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    string search = Encoding.ASCII.GetString(_ssdp.Receive(ref from));
                    // Any discover search is answered whatever its ST, unlike a UPnP device, which
                    // answers only search targets it matches.
                    if (!search.StartsWith("M-SEARCH", StringComparison.Ordinal) || !search.Contains("ssdp:discover")) continue;
                    string reply = "HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=120\r\nEXT:\r\n" +
                        "LOCATION: http://127.0.0.1:" + HttpPort + "/rootDesc.xml\r\n" +
                        "SERVER: VRShooter-NetServers UPnP/1.1\r\n" +
                        "ST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n" +
                        "USN: uuid:0f0e0d0c-0b0a-0908-0706-050403020100::urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n\r\n";
                    byte[] bytes = Encoding.ASCII.GetBytes(reply);
                    _ssdp.Send(bytes, bytes.Length, from);
                }
                catch (Exception) when (_stopped) { return; }
                catch (SocketException) { }
            }
        }

        void ServeHttp()
        {
            while (!_stopped)
            {
                TcpClient client;
                try { client = _http.AcceptTcpClient(); }
                catch (Exception) { return; }
                try { using (client) Answer(client.GetStream()); }
                catch (Exception e) when (e is IOException || e is SocketException) { }
            }
        }

        void Answer(NetworkStream stream)
        {
            stream.ReadTimeout = 4000;
            // Headers, then as many body bytes as CONTENT-LENGTH says.
            var raw = new List<byte>();
            int end = -1, length = 0;
            var buffer = new byte[4096];
            while (end < 0 || raw.Count < end + length)
            {
                int read = stream.Read(buffer, 0, buffer.Length);
                if (read <= 0) break;
                for (int i = 0; i < read; i++) raw.Add(buffer[i]);
                if (end < 0)
                {
                    string sofar = Encoding.ASCII.GetString(raw.ToArray());
                    int split = sofar.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                    if (split < 0) continue;
                    end = split + 4;
                    int.TryParse(Header(sofar.Substring(0, split), "CONTENT-LENGTH") ?? "0", out length);
                }
            }
            string request = Encoding.UTF8.GetString(raw.ToArray());
            string status = "200 OK", body;
            if (request.StartsWith("GET ", StringComparison.Ordinal)) body = Description();
            else
            {
                string action = (Header(request, "SOAPACTION") ?? "").Trim('"');
                action = action.Substring(action.IndexOf('#') + 1);
                body = Control(action, request, ref status);
            }
            byte[] content = Encoding.UTF8.GetBytes(body);
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nCONTENT-TYPE: text/xml; charset=\"utf-8\"\r\n" +
                "CONTENT-LENGTH: " + content.Length + "\r\nCONNECTION: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(content, 0, content.Length);
        }

        string Control(string action, string request, ref string status)
        {
            string key = Tag(request, "NewProtocol") + " " + Tag(request, "NewExternalPort");
            switch (action)
            {
                case "AddPortMapping":
                    // In this stub the lease is only logged, so mappings never expire, unlike a
                    // gateway, which drops one when its lease runs out. An existing key is
                    // overwritten whatever its client, where a gateway answers 718
                    // ConflictInMappingEntry.
                    lock (_mappings) _mappings[key] = Tag(request, "NewInternalClient") + ":" + Tag(request, "NewInternalPort");
                    Log?.Invoke("AddPortMapping " + key + " -> " + Tag(request, "NewInternalClient") + ":" + Tag(request, "NewInternalPort")
                        + " \"" + Tag(request, "NewPortMappingDescription") + "\" lease " + Tag(request, "NewLeaseDuration"));
                    return Envelope("<u:AddPortMappingResponse xmlns:u=\"" + Service + "\"/>");
                case "GetExternalIPAddress":
                    Log?.Invoke("GetExternalIPAddress -> " + _publicAddress);
                    return Envelope("<u:GetExternalIPAddressResponse xmlns:u=\"" + Service + "\"><NewExternalIPAddress>"
                        + _publicAddress + "</NewExternalIPAddress></u:GetExternalIPAddressResponse>");
                case "DeletePortMapping":
                    bool had;
                    lock (_mappings) had = _mappings.Remove(key);
                    Log?.Invoke("DeletePortMapping " + key + (had ? "" : " (none standing)"));
                    if (had) return Envelope("<u:DeletePortMappingResponse xmlns:u=\"" + Service + "\"/>");
                    status = "500 Internal Server Error";
                    return Fault(714, "NoSuchEntryInArray");
                default:
                    status = "500 Internal Server Error";
                    return Fault(401, "Invalid Action");
            }
        }

        static string Envelope(string inner) =>
            "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
            "s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>" + inner + "</s:Body></s:Envelope>";

        static string Fault(int code, string text) => Envelope("<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring>" +
            "<detail><UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\"><errorCode>" + code + "</errorCode><errorDescription>"
            + text + "</errorDescription></UPnPError></detail></s:Fault>");

        static string Description() =>
            "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><specVersion><major>1</major><minor>0</minor></specVersion>" +
            "<device><deviceType>urn:schemas-upnp-org:device:InternetGatewayDevice:1</deviceType><friendlyName>Loopback Router</friendlyName>" +
            "<deviceList><device><deviceType>urn:schemas-upnp-org:device:WANDevice:1</deviceType>" +
            "<deviceList><device><deviceType>urn:schemas-upnp-org:device:WANConnectionDevice:1</deviceType>" +
            "<serviceList><service><serviceType>" + Service + "</serviceType><serviceId>urn:upnp-org:serviceId:WANIPConn1</serviceId>" +
            "<controlURL>/ctl/IPConn</controlURL><eventSubURL>/evt/IPConn</eventSubURL><SCPDURL>/WANIPCn.xml</SCPDURL></service></serviceList>" +
            "</device></deviceList></device></deviceList></device></root>";

        static string Header(string message, string name)
        {
            foreach (string line in message.Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(colon + 1).Trim();
            }
            return null;
        }

        static string Tag(string xml, string tag)
        {
            int start = xml.IndexOf("<" + tag + ">", StringComparison.Ordinal);
            int end = start < 0 ? -1 : xml.IndexOf("</" + tag + ">", start, StringComparison.Ordinal);
            return end < 0 ? "" : xml.Substring(start + tag.Length + 2, end - start - tag.Length - 2).Trim();
        }

        public void Dispose()
        {
            _stopped = true;
            _ssdp.Close();
            _http.Stop();
        }
    }
}
