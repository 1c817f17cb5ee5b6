/*
 * Turns an IPv4 address and port into a 12-symbol code that players can read out, and back again.
 * Encode packs the four address bytes, the port high byte first and a checksum byte into seven
 * bytes. It XORs them with Mask and writes them in a 32-symbol alphabet grouped as XXXX-XXXX-XXXX.
 * TryDecode reverses these steps after Normalise has cleaned the text, and it rejects codes with a
 * bad checksum, nonzero padding bits or port 0. FindLocalAddress picks this machine's address for
 * ForThisMachine.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace VRShooter.Net
{
    public static class FriendCode
    {
        /// <summary>
        /// 32 symbols of 5 bits each. I, L, O and U are left out, and Normalise maps them to the
        /// symbols they resemble.
        /// </summary>
        private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        /// <summary>
        /// One byte for each packed byte, the checksum included. Encode and TryDecode apply the
        /// same XOR, which undoes itself.
        /// </summary>
        private static readonly byte[] Mask = { 0x5A, 0xC3, 0x91, 0x7E, 0x2D, 0xB8, 0x46 };

        /// <summary>
        /// Seven bytes are 56 bits, which take 12 five-bit symbols (60 bits, the last 4 of them
        /// zero).
        /// </summary>
        public const int CodeLength = 12;

        public static string Encode(IPAddress address, ushort port)
        {
            if (address == null) { return string.Empty; }
            // IPv6 and other address families give an empty string rather than a code.
            if (address.AddressFamily != AddressFamily.InterNetwork) { return string.Empty; }

            byte[] ip = address.GetAddressBytes();
            if (ip.Length != 4) { return string.Empty; }

            byte[] data = new byte[7];
            data[0] = ip[0];
            data[1] = ip[1];
            data[2] = ip[2];
            data[3] = ip[3];
            // The port is stored high byte first: 7777 (0x1E61) becomes 0x1E, 0x61.
            data[4] = (byte)(port >> 8);
            data[5] = (byte)(port & 0xFF);
            // The checksum covers the six plain bytes and is computed before masking.
            data[6] = Checksum(data, 6);

            for (int i = 0; i < data.Length; i++)
            {
                data[i] ^= Mask[i];
            }

            // Seven bytes always give 12 symbols, so the result is always grouped.
            return Group(ToBase32(data));
        }

        public static string Encode(string address, ushort port)
        {
            IPAddress parsed;
            // Unparseable text gives an empty string; a parsed IPv6 address does too, through the
            // other overload.
            if (!IPAddress.TryParse(address, out parsed))
            {
                return string.Empty;
            }
            return Encode(parsed, port);
        }

        public static string ForThisMachine(ushort port)
        {
            IPAddress address = FindLocalAddress();
            // Empty when no usable local address is found.
            if (address == null) { return string.Empty; }
            return Encode(address, port);
        }

        /// <summary>
        /// The address another player should dial to reach this machine: the interface the
        /// OS would route outgoing traffic through, or else the first non-loopback IPv4
        /// address of this host.
        /// </summary>
        public static IPAddress FindLocalAddress()
        {
            try
            {
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    // Connecting a UDP socket sends no packet; it only makes the OS choose the
                    // outgoing interface, whose address LocalEndPoint then reports.
                    // VRSHOOTER_ROUTE_PROBE replaces the probe address, and a value that fails to
                    // parse throws into the fallback below.
                    socket.Connect(new IPEndPoint(IPAddress.Parse(Environment.GetEnvironmentVariable("VRSHOOTER_ROUTE_PROBE") ?? "8.8.8.8"), 65530));
                    IPEndPoint endpoint = socket.LocalEndPoint as IPEndPoint;
                    if (endpoint != null && !IPAddress.IsLoopback(endpoint.Address))
                    {
                        return endpoint.Address;
                    }
                }
            }
            catch (Exception) { }

            // Reached when the probe fails or reports loopback. Takes the first non-loopback IPv4
            // address that the host name resolves to.
            try
            {
                foreach (IPAddress candidate in Dns.GetHostAddresses(Dns.GetHostName()))
                {
                    if (candidate.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(candidate))
                    {
                        return candidate;
                    }
                }
            }
            catch (Exception) { }

            // Null when both methods fail.
            return null;
        }

        public static bool TryDecode(string code, out string address, out ushort port)
        {
            address = null;
            port = 0;
            // Null or empty input fails before Normalise, which reads code.Length and so needs a
            // non-null string.
            if (string.IsNullOrEmpty(code)) { return false; }

            string text = Normalise(code);
            // Normalise returns empty on a bad symbol or on input that is too long, so this one
            // check rejects those as well as short codes.
            if (text.Length != CodeLength) { return false; }

            byte[] data;
            // Twelve symbols decode to exactly 7 bytes with 4 bits left over, and those bits must
            // be zero.
            if (!FromBase32(text, 7, out data))
            {
                return false;
            }

            for (int i = 0; i < data.Length; i++)
            {
                data[i] ^= Mask[i];
            }

            // The unmasked bytes must reproduce the stored checksum, or the code is rejected.
            if (data[6] != Checksum(data, 6))
            {
                return false;
            }

            // The address comes back as dotted text, not as an IPAddress.
            address = data[0] + "." + data[1] + "." + data[2] + "." + data[3];
            port = (ushort)((data[4] << 8) | data[5]);
            // A port of 0 fails, even though address and port have already been filled in.
            return port != 0;
        }

        public static bool IsValid(string code)
        {
            string address;
            ushort port;
            return TryDecode(code, out address, out port);
        }

        public static string Normalise(string code)
        {
            StringBuilder builder = new StringBuilder(CodeLength);
            for (int i = 0; i < code.Length; i++)
            {
                char c = char.ToUpperInvariant(code[i]);
                if (c == '-' || c == ' ' || c == '_')
                {
                    continue;
                }
                if (c == 'I' || c == 'L') { c = '1'; }
                else if (c == 'O') { c = '0'; }
                else if (c == 'U') { c = 'V'; }

                if (Alphabet.IndexOf(c) < 0)
                {
                    return string.Empty;
                }
                builder.Append(c);
                // Checked after each append, so very long input stops early.
                if (builder.Length > CodeLength)
                {
                    return string.Empty;
                }
            }
            return builder.ToString();
        }

        private static string Group(string raw)
        {
            // Any other length is returned unchanged; Encode always supplies 12.
            if (raw.Length != CodeLength) { return raw; }
            return raw.Substring(0, 4) + "-" + raw.Substring(4, 4) + "-" + raw.Substring(8, 4);
        }

        /// <summary>
        /// Starting from a fixed seed, rotates the running byte left by one bit and then XORs in
        /// the next byte; for example 0x81 rotates to 0x03.
        /// </summary>
        private static byte Checksum(byte[] data, int length)
        {
            int sum = 0x2F;
            for (int i = 0; i < length; i++)
            {
                sum = ((sum << 1) | (sum >> 7)) & 0xFF;
                sum ^= data[i];
            }
            return (byte)sum;
        }

        private static string ToBase32(byte[] data)
        {
            StringBuilder builder = new StringBuilder(CodeLength);
            int buffer = 0;
            int bits = 0;

            for (int i = 0; i < data.Length; i++)
            {
                buffer = (buffer << 8) | data[i];
                bits += 8;
                // Emits one symbol for each full 5 bits, most significant first; leftover bits
                // wait for the next byte.
                while (bits >= 5)
                {
                    bits -= 5;
                    builder.Append(Alphabet[(buffer >> bits) & 0x1F]);
                }
            }
            // After 7 bytes, 1 bit remains. It is shifted up past 4 zero bits to form the twelfth
            // symbol.
            if (bits > 0)
            {
                builder.Append(Alphabet[(buffer << (5 - bits)) & 0x1F]);
            }
            return builder.ToString();
        }

        private static bool FromBase32(string text, int byteCount, out byte[] data)
        {
            data = new byte[byteCount];
            int buffer = 0;
            int bits = 0;
            int written = 0;

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                int value = Alphabet.IndexOf(c);
                if (value < 0)
                {
                    return false;
                }
                buffer = (buffer << 5) | value;
                bits += 5;
                // Each 8 collected bits give one byte; for 12 symbols this happens exactly 7
                // times.
                if (bits >= 8)
                {
                    bits -= 8;
                    // Stops once the array is full, so extra symbols are not written past its end.
                    if (written >= byteCount)
                    {
                        break;
                    }
                    data[written++] = (byte)((buffer >> bits) & 0xFF);
                }
            }

            if (written != byteCount)
            {
                return false;
            }

            // The leftover bits must be zero, as ToBase32 wrote them; for 12 symbols this checks
            // the last 4.
            int mask = (1 << bits) - 1;
            return (buffer & mask) == 0;
        }
    }
}
