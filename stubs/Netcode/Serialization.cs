// Stand-in of Netcode for GameObjects (working replacement over LiteNetLib): INetworkSerializable, BufferSerializer,
// IReaderWriter, and the value codec every replicated value and RPC argument goes through.
using System;
using System.Collections.Generic;
using LiteNetLib.Utils;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    public interface IReaderWriter
    {
        bool IsReader { get; }
        bool IsWriter { get; }
        void SerializeValue(ref bool value);
        void SerializeValue(ref byte value);
        void SerializeValue(ref int value);
        void SerializeValue(ref uint value);
        void SerializeValue(ref long value);
        void SerializeValue(ref ulong value);
        void SerializeValue(ref float value);
        void SerializeValue(ref double value);
        void SerializeValue(ref Vector3 value);
        void SerializeValue(ref Quaternion value);
        void SerializeValue(ref FixedString32Bytes value);
        void SerializeValue(ref FixedString64Bytes value);
    }

    public struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        TReaderWriter m_Implementation;

        internal BufferSerializer(TReaderWriter implementation)
        {
            m_Implementation = implementation;
        }

        public bool IsReader => m_Implementation.IsReader;
        public bool IsWriter => m_Implementation.IsWriter;

        public void SerializeValue(ref bool value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref byte value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref int value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref uint value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref long value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref ulong value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref float value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref double value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref Vector3 value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref Quaternion value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref FixedString32Bytes value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref FixedString64Bytes value) => m_Implementation.SerializeValue(ref value);
    }

    /// <summary>Writes an INetworkSerializable into a packet.</summary>
    public struct BufferSerializerWriter : IReaderWriter
    {
        readonly NetDataWriter m_Writer;

        internal BufferSerializerWriter(NetDataWriter writer) { m_Writer = writer; }

        public bool IsReader => false;
        public bool IsWriter => true;
        public void SerializeValue(ref bool value) => m_Writer.Put(value);
        public void SerializeValue(ref byte value) => m_Writer.Put(value);
        public void SerializeValue(ref int value) => m_Writer.Put(value);
        public void SerializeValue(ref uint value) => m_Writer.Put(value);
        public void SerializeValue(ref long value) => m_Writer.Put(value);
        public void SerializeValue(ref ulong value) => m_Writer.Put(value);
        public void SerializeValue(ref float value) => m_Writer.Put(value);
        public void SerializeValue(ref double value) => m_Writer.Put(value);
        public void SerializeValue(ref Vector3 value) => WireCodec.Write(m_Writer, value);
        public void SerializeValue(ref Quaternion value) => WireCodec.Write(m_Writer, value);
        public void SerializeValue(ref FixedString32Bytes value) => m_Writer.Put(value.ToString());
        public void SerializeValue(ref FixedString64Bytes value) => m_Writer.Put(value.ToString());
    }

    /// <summary>Reads an INetworkSerializable out of a packet.</summary>
    public struct BufferSerializerReader : IReaderWriter
    {
        readonly NetDataReader m_Reader;

        internal BufferSerializerReader(NetDataReader reader) { m_Reader = reader; }

        public bool IsReader => true;
        public bool IsWriter => false;
        public void SerializeValue(ref bool value) => value = m_Reader.GetBool();
        public void SerializeValue(ref byte value) => value = m_Reader.GetByte();
        public void SerializeValue(ref int value) => value = m_Reader.GetInt();
        public void SerializeValue(ref uint value) => value = m_Reader.GetUInt();
        public void SerializeValue(ref long value) => value = m_Reader.GetLong();
        public void SerializeValue(ref ulong value) => value = m_Reader.GetULong();
        public void SerializeValue(ref float value) => value = m_Reader.GetFloat();
        public void SerializeValue(ref double value) => value = m_Reader.GetDouble();
        public void SerializeValue(ref Vector3 value) => value = WireCodec.ReadVector3(m_Reader);
        public void SerializeValue(ref Quaternion value) => value = WireCodec.ReadQuaternion(m_Reader);
        public void SerializeValue(ref FixedString32Bytes value) => value = new FixedString32Bytes(m_Reader.GetString());
        public void SerializeValue(ref FixedString64Bytes value) => value = new FixedString64Bytes(m_Reader.GetString());
    }

    /// <summary>
    /// Encodes the values Netcode carries: primitives, strings, enums, Unity vectors/quaternions/colours, fixed
    /// strings, INetworkSerializable types and arrays of these.
    /// </summary>
    internal static class WireCodec
    {
        public static void Write(NetDataWriter w, Vector3 v) { w.Put(v.x); w.Put(v.y); w.Put(v.z); }
        public static void Write(NetDataWriter w, Quaternion q) { w.Put(q.x); w.Put(q.y); w.Put(q.z); w.Put(q.w); }
        public static Vector3 ReadVector3(NetDataReader r) => new Vector3(r.GetFloat(), r.GetFloat(), r.GetFloat());
        public static Quaternion ReadQuaternion(NetDataReader r) => new Quaternion(r.GetFloat(), r.GetFloat(), r.GetFloat(), r.GetFloat());

        public static void Write<T>(NetDataWriter w, T value) => Write(w, typeof(T), value);
        public static T Read<T>(NetDataReader r) => (T)Read(r, typeof(T));

        public static void Write(NetDataWriter w, Type type, object value)
        {
            if (type.IsEnum) { Write(w, Enum.GetUnderlyingType(type), Convert.ChangeType(value, Enum.GetUnderlyingType(type))); return; }
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: w.Put((bool)value); return;
                case TypeCode.Byte: w.Put((byte)value); return;
                case TypeCode.SByte: w.Put((sbyte)value); return;
                case TypeCode.Int16: w.Put((short)value); return;
                case TypeCode.UInt16: w.Put((ushort)value); return;
                case TypeCode.Int32: w.Put((int)value); return;
                case TypeCode.UInt32: w.Put((uint)value); return;
                case TypeCode.Int64: w.Put((long)value); return;
                case TypeCode.UInt64: w.Put((ulong)value); return;
                case TypeCode.Single: w.Put((float)value); return;
                case TypeCode.Double: w.Put((double)value); return;
                case TypeCode.Char: w.Put((char)value); return;
                case TypeCode.String:
                    w.Put(value != null);
                    if (value != null) w.Put((string)value, int.MaxValue / 4);
                    return;
            }
            if (type == typeof(Vector3)) { Write(w, (Vector3)value); return; }
            if (type == typeof(Quaternion)) { Write(w, (Quaternion)value); return; }
            if (type == typeof(Vector2)) { var v = (Vector2)value; w.Put(v.x); w.Put(v.y); return; }
            if (type == typeof(Vector4)) { var v = (Vector4)value; w.Put(v.x); w.Put(v.y); w.Put(v.z); w.Put(v.w); return; }
            if (type == typeof(Color)) { var c = (Color)value; w.Put(c.r); w.Put(c.g); w.Put(c.b); w.Put(c.a); return; }
            if (type == typeof(FixedString32Bytes)) { w.Put(((FixedString32Bytes)value).ToString()); return; }
            if (type == typeof(FixedString64Bytes)) { w.Put(((FixedString64Bytes)value).ToString()); return; }
            if (typeof(INetworkSerializable).IsAssignableFrom(type))
            {
                if (!type.IsValueType)
                {
                    w.Put(value != null);
                    if (value == null) return;
                }
                ((INetworkSerializable)value).NetworkSerialize(new BufferSerializer<BufferSerializerWriter>(new BufferSerializerWriter(w)));
                return;
            }
            if (type.IsArray)
            {
                var array = (Array)value;
                w.Put(array == null ? -1 : array.Length);
                if (array == null) return;
                var element = type.GetElementType();
                for (int i = 0; i < array.Length; i++) Write(w, element, array.GetValue(i));
                return;
            }
            throw new NotSupportedException("Netcode cannot serialize values of type " + type.FullName);
        }

        public static object Read(NetDataReader r, Type type)
        {
            if (type.IsEnum) return Enum.ToObject(type, Read(r, Enum.GetUnderlyingType(type)));
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return r.GetBool();
                case TypeCode.Byte: return r.GetByte();
                case TypeCode.SByte: return r.GetSByte();
                case TypeCode.Int16: return r.GetShort();
                case TypeCode.UInt16: return r.GetUShort();
                case TypeCode.Int32: return r.GetInt();
                case TypeCode.UInt32: return r.GetUInt();
                case TypeCode.Int64: return r.GetLong();
                case TypeCode.UInt64: return r.GetULong();
                case TypeCode.Single: return r.GetFloat();
                case TypeCode.Double: return r.GetDouble();
                case TypeCode.Char: return r.GetChar();
                case TypeCode.String: return r.GetBool() ? r.GetString(int.MaxValue / 4) : null;
            }
            if (type == typeof(Vector3)) return ReadVector3(r);
            if (type == typeof(Quaternion)) return ReadQuaternion(r);
            if (type == typeof(Vector2)) return new Vector2(r.GetFloat(), r.GetFloat());
            if (type == typeof(Vector4)) return new Vector4(r.GetFloat(), r.GetFloat(), r.GetFloat(), r.GetFloat());
            if (type == typeof(Color)) return new Color(r.GetFloat(), r.GetFloat(), r.GetFloat(), r.GetFloat());
            if (type == typeof(FixedString32Bytes)) return new FixedString32Bytes(r.GetString());
            if (type == typeof(FixedString64Bytes)) return new FixedString64Bytes(r.GetString());
            if (typeof(INetworkSerializable).IsAssignableFrom(type))
            {
                if (!type.IsValueType && !r.GetBool()) return null;
                object boxed = Activator.CreateInstance(type, true);
                ((INetworkSerializable)boxed).NetworkSerialize(new BufferSerializer<BufferSerializerReader>(new BufferSerializerReader(r)));
                return boxed;
            }
            if (type.IsArray)
            {
                int length = r.GetInt();
                if (length < 0) return null;
                var element = type.GetElementType();
                var array = Array.CreateInstance(element, length);
                for (int i = 0; i < length; i++) array.SetValue(Read(r, element), i);
                return array;
            }
            throw new NotSupportedException("Netcode cannot serialize values of type " + type.FullName);
        }
    }
}
