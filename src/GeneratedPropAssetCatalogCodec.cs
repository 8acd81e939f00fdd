/*
 * Serializes four tables of prop asset entries (prefabs, meshes, materials and physics materials)
 * to bytes and reads them back with strict checks. Encode writes a protocol string, then each
 * table as an Int32 count followed by entries. Each entry is a length-prefixed GUID, an Int64
 * local ID, the owning type name and a dependency hash. Decode must read the four tables in that
 * same order. Both directions require each table to be strictly ascending under Compare, so
 * duplicate entries fail. Decode also rejects any bytes left after the last table.
 */
using System;
using System.IO;
using System.Text;

namespace JALLETIX.Library;

internal static class GeneratedPropAssetCatalogCodec {
    /// <summary>
    /// Immutable row whose constructor rejects any GUID or hash that is not exactly 32 lowercase
    /// hexadecimal characters. Every Entry built through it is therefore written as a 32-byte
    /// string with a one-byte length prefix of 32, which ReadHex expects.
    /// </summary>
    internal readonly struct Entry {
        internal Entry(string AssetGuid, long LocalId, string DependencyHash) {
            RequireHex(AssetGuid, "asset GUID");
            RequireHex(DependencyHash, "dependency hash");
            this.AssetGuid = AssetGuid;
            this.LocalId = LocalId;
            this.DependencyHash = DependencyHash;
        }

        internal string AssetGuid { get; }
        internal long LocalId { get; }
        internal string DependencyHash { get; }
    }
    /// <summary>
    /// Holds the four arrays by reference without checking them. Each must be non-null, because
    /// WriteTable reads its Length, and each must already be sorted by Compare.
    /// </summary>
    internal sealed class Tables {
        internal Tables(
            Entry[] Prefabs,
            Entry[] Meshes,
            Entry[] Materials,
            Entry[] PhysicsMaterials) {
            this.Prefabs = Prefabs;
            this.Meshes = Meshes;
            this.Materials = Materials;
            this.PhysicsMaterials = PhysicsMaterials;
        }

        internal Entry[] Prefabs { get; }
        internal Entry[] Meshes { get; }
        internal Entry[] Materials { get; }
        internal Entry[] PhysicsMaterials { get; }
    }

    /// <summary>
    /// BinaryWriter writes this with a length prefix, and ReadExpected matches it byte by byte
    /// against its characters. The match only holds while the string is ASCII and under 128
    /// characters.
    /// </summary>
    private const string Protocol = "JALLETIX/GeneratedPropAssetCatalog/v1";
    /// <summary>
    /// Emits no byte-order mark and throws on invalid bytes, so a malformed GUID or hash fails
    /// decoding instead of being replaced.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    internal static byte[] Encode(Tables Catalog) {
        using MemoryStream stream = new();
        // The writer is disposed at the end of this inner block, which flushes it, before ToArray
        // runs; leaveOpen keeps the stream readable after that.
        using (BinaryWriter writer = new(stream, StrictUtf8, leaveOpen: true)) {
            writer.Write(Protocol);
            // The table order here fixes the byte layout, and Decode reads the same four types in
            // the same order.
            WriteTable(writer, Catalog.Prefabs, typeof(UnityEngine.GameObject));
            WriteTable(writer, Catalog.Meshes, typeof(UnityEngine.Mesh));
            WriteTable(writer, Catalog.Materials, typeof(UnityEngine.Material));
            WriteTable(writer, Catalog.PhysicsMaterials, typeof(UnityEngine.PhysicsMaterial));
        }

        return stream.ToArray();
    }

    internal static Tables Decode(byte[] Bytes) {
        using MemoryStream stream = new(Bytes, writable: false);
        using BinaryReader reader = new(stream, StrictUtf8, leaveOpen: true);
        // Rejects the input before any table is read when the protocol string differs.
        ReadExpected(reader, Protocol);
        Tables result = new(
            ReadTable(reader, typeof(UnityEngine.GameObject)),
            ReadTable(reader, typeof(UnityEngine.Mesh)),
            ReadTable(reader, typeof(UnityEngine.Material)),
            ReadTable(reader, typeof(UnityEngine.PhysicsMaterial)));
        // All four tables must end exactly at the end of the array.
        if (stream.Position != stream.Length)
            throw new InvalidDataException("Generated prop asset catalog has trailing bytes.");
        return result;
    }

    /// <summary>
    /// Compares by ordinal GUID first and LocalId second. Two entries with the same GUID and local
    /// IDs 5 and 9 compare negative; a result of 0 means a duplicate, which both table paths
    /// reject.
    /// </summary>
    internal static int Compare(Entry Left, Entry Right) {
        int guidComparison = StringComparer.Ordinal.Compare(
            Left.AssetGuid,
            Right.AssetGuid);
        return guidComparison != 0
            ? guidComparison
            : Left.LocalId.CompareTo(Right.LocalId);
    }

    /// <summary>
    /// Joins the assembly simple name, a colon and the full type name. This string is stored in
    /// every entry and checked on decode, so a table read under the wrong type fails.
    /// </summary>
    private static string TypeName(Type Type) {
        return Type.Assembly.GetName().Name + ":" + Type.FullName;
    }

    private static void WriteTable(BinaryWriter Writer, Entry[] Entries, Type Type) {
        // The count goes before the entries. An entry out of order throws after part of the table
        // is written, and Encode then discards the stream.
        Writer.Write(Entries.Length);
        string typeName = TypeName(Type);
        for (int index = 0; index < Entries.Length; index++) {
            Entry entry = Entries[index];
            if (index > 0 && Compare(Entries[index - 1], entry) >= 0)
                throw new InvalidDataException("Generated prop assets must be unique and ordered by GUID and local ID.");
            Writer.Write(entry.AssetGuid);
            Writer.Write(entry.LocalId);
            Writer.Write(typeName);
            Writer.Write(entry.DependencyHash);
        }
    }

    private static Entry[] ReadTable(BinaryReader Reader, Type Type) {
        int count = Reader.ReadInt32();
        string typeName = TypeName(Type);
        // Each entry needs at least 75 bytes plus the type name: a prefix and 32 bytes for the
        // GUID, 8 for the local ID, a prefix and the name, and a prefix and 32 bytes for the hash.
        // With 1000 bytes left and a 25-character name, at most 10 entries fit, so larger or
        // negative counts fail before the array is allocated.
        if (count < 0 || count > (Reader.BaseStream.Length - Reader.BaseStream.Position)
            / (1 + 32 + 8 + 1 + 1 + 32 + typeName.Length))
            throw new InvalidDataException("Generated prop asset count exceeds its encoded table.");
        Entry[] entries = new Entry[count];
        for (int index = 0; index < entries.Length; index++) {
            string guid = ReadHex(Reader);
            long localId = Reader.ReadInt64();
            ReadExpected(Reader, typeName);
            // The Entry constructor re-checks the decoded text, so non-hex or uppercase characters
            // throw ArgumentException rather than InvalidDataException.
            entries[index] = new Entry(guid, localId, ReadHex(Reader));
            if (index > 0 && Compare(entries[index - 1], entries[index]) >= 0)
                throw new InvalidDataException("Generated prop assets must be unique and ordered by GUID and local ID.");
        }

        return entries;
    }

    private static string ReadHex(BinaryReader Reader) {
        // 32 is the one-byte length prefix BinaryWriter writes for a 32-byte string; any other
        // prefix fails here.
        if (Reader.ReadByte() != 32)
            throw new InvalidDataException("Generated prop asset identity must contain 32 lowercase hexadecimal digits.");
        // ReadBytes returns fewer bytes at end of stream instead of throwing, so the length must
        // be checked.
        byte[] bytes = Reader.ReadBytes(32);
        if (bytes.Length != 32)
            throw new EndOfStreamException("Generated prop asset identity is incomplete.");
        return StrictUtf8.GetString(bytes);
    }

    private static void ReadExpected(BinaryReader Reader, string Expected) {
        // Mirrors BinaryWriter's layout for short ASCII text: one length byte, then one byte per
        // character.
        if (Reader.ReadByte() != Expected.Length)
            throw new InvalidDataException("Generated prop asset catalog has an unsupported protocol or asset type.");
        for (int index = 0; index < Expected.Length; index++) {
            if (Reader.ReadByte() != Expected[index])
                throw new InvalidDataException("Generated prop asset catalog has an unsupported protocol or asset type.");
        }
    }

    private static void RequireHex(string Value, string Name) {
        if (Value == null || Value.Length != 32)
            throw new ArgumentException("Generated prop " + Name + " must contain 32 lowercase hexadecimal digits.");
        for (int index = 0; index < Value.Length; index++) {
            char value = Value[index];
            // In patterns, 'and' binds before 'or'. This rejects anything below '0', between '9'
            // and 'a', or above 'f'; uppercase letters fall in the middle range.
            if (value is < '0' or > '9' and < 'a' or > 'f')
                throw new ArgumentException("Generated prop " + Name + " must contain 32 lowercase hexadecimal digits.");
        }
    }
}
