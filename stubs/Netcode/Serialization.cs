// Stand-in of Netcode for GameObjects (working replacement over LiteNetLib): INetworkSerializable, BufferSerializer,
// IReaderWriter, and the value codec every replicated value and RPC argument goes through.
using System;
using LiteNetLib.Utils;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    /// <summary>
    /// Only bool, int, ulong, float and FixedString32Bytes can be serialized here. The library's
    /// IReaderWriter covers many more types and also exposes IsReader and IsWriter.
    /// </summary>
    public interface IReaderWriter
    {
        void SerializeValue(ref bool value);
        void SerializeValue(ref int value);
        void SerializeValue(ref ulong value);
        void SerializeValue(ref float value);
        void SerializeValue(ref FixedString32Bytes value);
    }

    public struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        TReaderWriter m_Implementation;

        internal BufferSerializer(TReaderWriter implementation)
        {
            m_Implementation = implementation;
        }

        public void SerializeValue(ref bool value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref int value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref ulong value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref float value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref FixedString32Bytes value) => m_Implementation.SerializeValue(ref value);
    }

    /// <summary>Writes an INetworkSerializable into a packet.</summary>
    public struct BufferSerializerWriter : IReaderWriter
    {
        readonly NetDataWriter m_Writer;

        internal BufferSerializerWriter(NetDataWriter writer) { m_Writer = writer; }

        public void SerializeValue(ref bool value) => m_Writer.Put(value);
        public void SerializeValue(ref int value) => m_Writer.Put(value);
        public void SerializeValue(ref ulong value) => m_Writer.Put(value);
        public void SerializeValue(ref float value) => m_Writer.Put(value);
        public void SerializeValue(ref FixedString32Bytes value) => m_Writer.Put(value.ToString());
    }

    /// <summary>Reads an INetworkSerializable out of a packet.</summary>
    public struct BufferSerializerReader : IReaderWriter
    {
        readonly NetDataReader m_Reader;

        internal BufferSerializerReader(NetDataReader reader) { m_Reader = reader; }

        public void SerializeValue(ref bool value) => value = m_Reader.GetBool();
        public void SerializeValue(ref int value) => value = m_Reader.GetInt();
        public void SerializeValue(ref ulong value) => value = m_Reader.GetULong();
        public void SerializeValue(ref float value) => value = m_Reader.GetFloat();
        public void SerializeValue(ref FixedString32Bytes value) => value = new FixedString32Bytes(m_Reader.GetString());
    }

    /// <summary>
    /// Encodes the values the game's variables and RPCs carry: bool, int, float, Vector3, fixed strings and
    /// INetworkSerializable structs (and the quaternions of poses).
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
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: w.Put((bool)value); return;
                case TypeCode.Int32: w.Put((int)value); return;
                case TypeCode.Single: w.Put((float)value); return;
            }
            if (type == typeof(Vector3)) { Write(w, (Vector3)value); return; }
            if (type == typeof(FixedString32Bytes)) { w.Put(((FixedString32Bytes)value).ToString()); return; }
            if (type == typeof(FixedString64Bytes)) { w.Put(((FixedString64Bytes)value).ToString()); return; }
            if (typeof(INetworkSerializable).IsAssignableFrom(type))
            {
                ((INetworkSerializable)value).NetworkSerialize(new BufferSerializer<BufferSerializerWriter>(new BufferSerializerWriter(w)));
                return;
            }
            // Any other type, such as ulong or double, throws NotSupportedException here, whereas
            // Netcode for GameObjects serializes unmanaged values like these for variables and
            // RPCs.
            throw new NotSupportedException("Netcode cannot serialize values of type " + type.FullName);
        }

        public static object Read(NetDataReader r, Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return r.GetBool();
                case TypeCode.Int32: return r.GetInt();
                case TypeCode.Single: return r.GetFloat();
            }
            if (type == typeof(Vector3)) return ReadVector3(r);
            if (type == typeof(FixedString32Bytes)) return new FixedString32Bytes(r.GetString());
            if (type == typeof(FixedString64Bytes)) return new FixedString64Bytes(r.GetString());
            if (typeof(INetworkSerializable).IsAssignableFrom(type))
            {
                object boxed = Activator.CreateInstance(type, true);
                ((INetworkSerializable)boxed).NetworkSerialize(new BufferSerializer<BufferSerializerReader>(new BufferSerializerReader(r)));
                return boxed;
            }
            throw new NotSupportedException("Netcode cannot serialize values of type " + type.FullName);
        }
    }
}
