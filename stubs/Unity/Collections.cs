// Stand-in of Unity.Collections: FixedString32Bytes / FixedString64Bytes - unmanaged, fixed-size UTF-8 strings
// (a ushort length and the bytes inline: 29 / 61 bytes of text), with string round-trip and ToString (equality on the 32).
// A string longer than the capacity is cut at the last whole UTF-8 character that fits (Unity's release behaviour;
// the editor throws).
using System;
using System.Runtime.CompilerServices;
using System.Text;

namespace Unity.Collections
{
    [InlineArray(30)]
    internal struct FixedBytes30
    {
        private byte _element0;
    }

    [InlineArray(62)]
    internal struct FixedBytes62
    {
        private byte _element0;
    }

    internal static class FixedStringUtf8
    {
        /// <summary>Copies as many whole UTF-8 characters of s as fit into dest; returns the byte length.</summary>
        public static int Write(string s, Span<byte> dest)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            byte[] bytes = Encoding.UTF8.GetBytes(s);
            int n = bytes.Length;
            if (n > dest.Length)
            {
                n = dest.Length;
                // Back up to a character boundary (continuation bytes are 10xxxxxx).
                while (n > 0 && (bytes[n] & 0xC0) == 0x80) n--;
            }
            bytes.AsSpan(0, n).CopyTo(dest);
            return n;
        }
    }

    [Serializable]
    public struct FixedString32Bytes : IEquatable<FixedString32Bytes>, IEquatable<string>
    {
        public const int UTF8MaxLengthInBytes = 29;

        private ushort utf8LengthInBytes;
        private FixedBytes30 bytes;

        public FixedString32Bytes(string source)
        {
            utf8LengthInBytes = 0;
            bytes = default;
            Span<byte> span = bytes;
            utf8LengthInBytes = (ushort)FixedStringUtf8.Write(source, span.Slice(0, UTF8MaxLengthInBytes));
        }

        public override string ToString()
        {
            ReadOnlySpan<byte> span = bytes;
            return Encoding.UTF8.GetString(span.Slice(0, utf8LengthInBytes));
        }

        public bool Equals(FixedString32Bytes other)
        {
            if (utf8LengthInBytes != other.utf8LengthInBytes) return false;
            ReadOnlySpan<byte> a = bytes;
            ReadOnlySpan<byte> b = other.bytes;
            return a.Slice(0, utf8LengthInBytes).SequenceEqual(b.Slice(0, utf8LengthInBytes));
        }

        public bool Equals(string other) => ToString() == (other ?? "");

        public override bool Equals(object obj)
            => obj is FixedString32Bytes f ? Equals(f) : obj is string s && Equals(s);

        public override int GetHashCode()
        {
            ReadOnlySpan<byte> span = bytes;
            var h = new HashCode();
            h.AddBytes(span.Slice(0, utf8LengthInBytes));
            return h.ToHashCode();
        }
    }

    [Serializable]
    public struct FixedString64Bytes
    {
        public const int UTF8MaxLengthInBytes = 61;

        private ushort utf8LengthInBytes;
        private FixedBytes62 bytes;

        public FixedString64Bytes(string source)
        {
            utf8LengthInBytes = 0;
            bytes = default;
            Span<byte> span = bytes;
            utf8LengthInBytes = (ushort)FixedStringUtf8.Write(source, span.Slice(0, UTF8MaxLengthInBytes));
        }

        public override string ToString()
        {
            ReadOnlySpan<byte> span = bytes;
            return Encoding.UTF8.GetString(span.Slice(0, utf8LengthInBytes));
        }
    }
}
