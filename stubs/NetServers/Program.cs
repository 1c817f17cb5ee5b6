// Stand-in servers for a co-op host on this machine: a home router's UPnP gateway and a STUN server, on
// loopback. Prints the settings that point the game at them, logs what they are asked, and runs until
// stopped (Ctrl+C).
using System;
using System.Threading;

namespace VRShooter.NetServers
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int ssdp = 1900, stun = 3478;
            string publicAddress = "203.0.113.7";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--ssdp") ssdp = int.Parse(args[i + 1]);
                else if (args[i] == "--stun") stun = int.Parse(args[i + 1]);
                else if (args[i] == "--public") publicAddress = args[i + 1];
                else { Console.Error.WriteLine("usage: [--ssdp PORT] [--stun PORT] [--public ADDRESS]"); return 2; }
            }
            using var gateway = new UpnpGateway(publicAddress, ssdp);
            using var server = new StunServer(publicAddress, stun);
            gateway.Log += line => Console.WriteLine("upnp: " + line);
            server.Log += line => Console.WriteLine("stun: " + line);
            Console.WriteLine("UPnP gateway: SSDP 127.0.0.1:" + gateway.SsdpPort + ", control http://127.0.0.1:" + gateway.HttpPort
                + "/ctl/IPConn, public address " + publicAddress);
            Console.WriteLine("STUN server: 127.0.0.1:" + server.Port);
            Console.WriteLine("export VRSHOOTER_SSDP=127.0.0.1:" + gateway.SsdpPort + " VRSHOOTER_STUN=127.0.0.1:" + server.Port);

            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
