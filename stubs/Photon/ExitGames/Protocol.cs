// Stand-in for ExitGames.Client.Photon's serialization protocols (IProtocol, Protocol16, Protocol18): a typed binary
// encoding of the values Photon carries (primitives, strings, arrays, object arrays, Hashtables, Unity vectors).
// Protocol16 writes numbers at fixed width; Protocol18 writes them as compact variable-length integers.

namespace ExitGames.Client.Photon
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using UnityEngine;

    public enum SerializationProtocol
    {
        GpBinaryV16,
        GpBinaryV18,
    }

    public abstract class IProtocol
    {
        public abstract string ProtocolType { get; }
        public abstract byte[] Serialize(object obj);
        public abstract object Deserialize(byte[] serializedData);
    }

    public class Protocol16 : IProtocol
    {
        public override string ProtocolType => "GpBinaryV16";
        public override byte[] Serialize(object obj) => PhotonCodec.Write(obj, false);
        public override object Deserialize(byte[] serializedData) => PhotonCodec.Read(serializedData, false);
    }

    public class Protocol18 : IProtocol
    {
        public override string ProtocolType => "GpBinaryV18";
        public override byte[] Serialize(object obj) => PhotonCodec.Write(obj, true);
        public override object Deserialize(byte[] serializedData) => PhotonCodec.Read(serializedData, true);
    }

    /// <summary>The shared encoder behind both protocols; compact selects variable-length numbers.</summary>
    internal static class PhotonCodec
    {
        /// <summary>
        /// The type codes here and the byte layout built on them belong to this stub only; Photon's
        /// Protocol16 and Protocol18 use other codes, so these bytes cannot be exchanged with
        /// Photon's own serializers. Vector2, Vector3 and Quaternion also get built-in codes here,
        /// while in PUN they travel as custom types that PUN registers.
        /// </summary>
        private const byte Null = 0, Bool = 1, Byte = 2, Short = 3, Int = 4, Long = 5, Float = 6, Double = 7, String = 8,
            ByteArray = 9, IntArray = 10, StringArray = 11, ObjectArray = 12, Table = 13, Dictionary = 14, TypedArray = 15,
            Vector2Code = 16, Vector3Code = 17, QuaternionCode = 18;

        internal static byte[] Write(object value, bool compact)
        {
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
                WriteValue(writer, value, compact);
            return stream.ToArray();
        }

        internal static object Read(byte[] data, bool compact)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            using var reader = new BinaryReader(new MemoryStream(data, false), Encoding.UTF8);
            object value = ReadValue(reader, compact);
            if (reader.BaseStream.Position != data.Length) throw new InvalidDataException("Trailing bytes after a serialized Photon value.");
            return value;
        }

        /// <summary>A copy of a value as another client would receive it.</summary>
        internal static object Copy(object value) => Read(Write(value, true), true);

        private static byte CodeOf(Type type)
        {
            if (type == typeof(bool)) return Bool;
            if (type == typeof(byte)) return Byte;
            if (type == typeof(short)) return Short;
            if (type == typeof(int)) return Int;
            if (type == typeof(long)) return Long;
            if (type == typeof(float)) return Float;
            if (type == typeof(double)) return Double;
            if (type == typeof(string)) return String;
            if (type == typeof(Vector2)) return Vector2Code;
            if (type == typeof(Vector3)) return Vector3Code;
            if (type == typeof(Quaternion)) return QuaternionCode;
            if (type == typeof(Hashtable)) return Table;
            if (type == typeof(object)) return Null;
            if (type.IsArray && type.GetArrayRank() == 1) return TypedArray;
            throw new NotSupportedException("Photon cannot serialize values of type " + type.FullName + ".");
        }

        private static Type TypeOf(byte code) => code switch
        {
            Bool => typeof(bool), Byte => typeof(byte), Short => typeof(short), Int => typeof(int), Long => typeof(long),
            Float => typeof(float), Double => typeof(double), String => typeof(string), Vector2Code => typeof(Vector2),
            Vector3Code => typeof(Vector3), QuaternionCode => typeof(Quaternion), Table => typeof(Hashtable), Null => typeof(object),
            _ => throw new InvalidDataException("Unknown Photon element type " + code + "."),
        };

        private static void WriteValue(BinaryWriter writer, object value, bool compact)
        {
            switch (value)
            {
                case null: writer.Write(Null); return;
                case bool b: writer.Write(Bool); writer.Write(b); return;
                case byte b: writer.Write(Byte); writer.Write(b); return;
                case short s: writer.Write(Short); WriteInteger(writer, s, 2, compact); return;
                case int i: writer.Write(Int); WriteInteger(writer, i, 4, compact); return;
                case long l: writer.Write(Long); WriteInteger(writer, l, 8, compact); return;
                case float f: writer.Write(Float); writer.Write(f); return;
                case double d: writer.Write(Double); writer.Write(d); return;
                case string s: writer.Write(String); WriteString(writer, s, compact); return;
                case byte[] bytes: writer.Write(ByteArray); WriteLength(writer, bytes.Length, compact); writer.Write(bytes); return;
                case int[] ints:
                    writer.Write(IntArray); WriteLength(writer, ints.Length, compact);
                    foreach (int i in ints) WriteInteger(writer, i, 4, compact);
                    return;
                case string[] strings:
                    writer.Write(StringArray); WriteLength(writer, strings.Length, compact);
                    foreach (string s in strings) WriteString(writer, s ?? throw new NotSupportedException("Photon cannot serialize a null string in a string array."), compact);
                    return;
                case object[] objects:
                    writer.Write(ObjectArray); WriteLength(writer, objects.Length, compact);
                    foreach (object o in objects) WriteValue(writer, o, compact);
                    return;
                case Hashtable table:
                    writer.Write(Table); WriteLength(writer, table.Count, compact);
                    foreach (DictionaryEntry entry in table) { WriteValue(writer, entry.Key, compact); WriteValue(writer, entry.Value, compact); }
                    return;
                case IDictionary dictionary:
                    writer.Write(Dictionary); WriteLength(writer, dictionary.Count, compact);
                    foreach (DictionaryEntry entry in dictionary) { WriteValue(writer, entry.Key, compact); WriteValue(writer, entry.Value, compact); }
                    return;
                case Vector2 v: writer.Write(Vector2Code); writer.Write(v.x); writer.Write(v.y); return;
                case Vector3 v: writer.Write(Vector3Code); writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); return;
                case Quaternion q: writer.Write(QuaternionCode); writer.Write(q.x); writer.Write(q.y); writer.Write(q.z); writer.Write(q.w); return;
                case Array array when array.Rank == 1:
                    {
                        byte element = CodeOf(array.GetType().GetElementType());
                        writer.Write(TypedArray); writer.Write(element); WriteLength(writer, array.Length, compact);
                        foreach (object item in array) WriteValue(writer, item, compact);
                        return;
                    }
                default:
                    throw new NotSupportedException("Photon cannot serialize values of type " + value.GetType().FullName + ".");
            }
        }

        private static object ReadValue(BinaryReader reader, bool compact)
        {
            byte code = reader.ReadByte();
            switch (code)
            {
                case Null: return null;
                case Bool: return reader.ReadBoolean();
                case Byte: return reader.ReadByte();
                case Short: return (short)ReadInteger(reader, 2, compact);
                case Int: return (int)ReadInteger(reader, 4, compact);
                case Long: return ReadInteger(reader, 8, compact);
                case Float: return reader.ReadSingle();
                case Double: return reader.ReadDouble();
                case String: return ReadString(reader, compact);
                case ByteArray: return reader.ReadBytes(ReadLength(reader, compact));
                case IntArray:
                    {
                        var ints = new int[ReadLength(reader, compact)];
                        for (int i = 0; i < ints.Length; i++) ints[i] = (int)ReadInteger(reader, 4, compact);
                        return ints;
                    }
                case StringArray:
                    {
                        var strings = new string[ReadLength(reader, compact)];
                        for (int i = 0; i < strings.Length; i++) strings[i] = ReadString(reader, compact);
                        return strings;
                    }
                case ObjectArray:
                    {
                        var objects = new object[ReadLength(reader, compact)];
                        for (int i = 0; i < objects.Length; i++) objects[i] = ReadValue(reader, compact);
                        return objects;
                    }
                case Table:
                    {
                        int count = ReadLength(reader, compact);
                        var table = new Hashtable(count);
                        for (int i = 0; i < count; i++) { object key = ReadValue(reader, compact); table[key] = ReadValue(reader, compact); }
                        return table;
                    }
                case Dictionary:
                    {
                        int count = ReadLength(reader, compact);
                        // Every dictionary comes back as Dictionary<object, object> in this stub,
                        // whereas Photon records the key and value types and rebuilds a dictionary
                        // of those types.
                        var dictionary = new Dictionary<object, object>(count);
                        for (int i = 0; i < count; i++) { object key = ReadValue(reader, compact); dictionary[key] = ReadValue(reader, compact); }
                        return dictionary;
                    }
                case TypedArray:
                    {
                        Type element = TypeOf(reader.ReadByte());
                        var array = Array.CreateInstance(element, ReadLength(reader, compact));
                        for (int i = 0; i < array.Length; i++) array.SetValue(ReadValue(reader, compact), i);
                        return array;
                    }
                case Vector2Code: return new Vector2(reader.ReadSingle(), reader.ReadSingle());
                case Vector3Code: return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                case QuaternionCode: return new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                default: throw new InvalidDataException("Unknown Photon type code " + code + ".");
            }
        }

        private static void WriteString(BinaryWriter writer, string value, bool compact)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            if (!compact && bytes.Length > short.MaxValue) throw new NotSupportedException("Protocol16 strings are limited to 32767 bytes.");
            WriteLength(writer, bytes.Length, compact);
            writer.Write(bytes);
        }

        private static string ReadString(BinaryReader reader, bool compact)
        {
            int length = ReadLength(reader, compact);
            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length != length) throw new EndOfStreamException();
            return Encoding.UTF8.GetString(bytes);
        }

        private static void WriteLength(BinaryWriter writer, int length, bool compact)
        {
            if (compact) WriteVarint(writer, (ulong)length);
            else WriteBigEndian(writer, (ulong)(uint)length, 4);
        }

        private static int ReadLength(BinaryReader reader, bool compact)
        {
            long length = compact ? (long)ReadVarint(reader) : (long)ReadBigEndian(reader, 4);
            if (length < 0 || length > reader.BaseStream.Length - reader.BaseStream.Position) throw new InvalidDataException("A serialized Photon length exceeds its data.");
            return (int)length;
        }

        private static void WriteInteger(BinaryWriter writer, long value, int width, bool compact)
        {
            if (compact) WriteVarint(writer, (ulong)((value << 1) ^ (value >> 63)));
            else WriteBigEndian(writer, (ulong)value, width);
        }

        private static long ReadInteger(BinaryReader reader, int width, bool compact)
        {
            if (compact)
            {
                ulong raw = ReadVarint(reader);
                return (long)(raw >> 1) ^ -(long)(raw & 1);
            }
            ulong value = ReadBigEndian(reader, width);
            int shift = 64 - width * 8;
            return (long)(value << shift) >> shift;
        }

        private static void WriteBigEndian(BinaryWriter writer, ulong value, int width)
        {
            for (int i = width - 1; i >= 0; i--) writer.Write((byte)(value >> (i * 8)));
        }

        private static ulong ReadBigEndian(BinaryReader reader, int width)
        {
            ulong value = 0;
            for (int i = 0; i < width; i++) value = (value << 8) | reader.ReadByte();
            return value;
        }

        private static void WriteVarint(BinaryWriter writer, ulong value)
        {
            while (value >= 0x80) { writer.Write((byte)(value | 0x80)); value >>= 7; }
            writer.Write((byte)value);
        }

        private static ulong ReadVarint(BinaryReader reader)
        {
            ulong value = 0;
            for (int shift = 0; shift < 64; shift += 7)
            {
                byte b = reader.ReadByte();
                value |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) return value;
            }
            throw new InvalidDataException("A serialized Photon number is too long.");
        }

        /// <summary>Equality as the server compares expected property values: arrays and tables by content.</summary>
        internal static bool ValuesEqual(object a, object b)
        {
            if (a == null || b == null) return a == null && b == null;
            if (a is IDictionary da && b is IDictionary db)
            {
                if (da.Count != db.Count) return false;
                foreach (DictionaryEntry entry in da)
                    if (!db.Contains(entry.Key) || !ValuesEqual(entry.Value, db[entry.Key])) return false;
                return true;
            }
            if (a is Array xa && b is Array xb)
            {
                if (xa.GetType() != xb.GetType() || xa.Length != xb.Length) return false;
                for (int i = 0; i < xa.Length; i++)
                    if (!ValuesEqual(xa.GetValue(i), xb.GetValue(i))) return false;
                return true;
            }
            return a.GetType() == b.GetType() && a.Equals(b);
        }
    }
}
