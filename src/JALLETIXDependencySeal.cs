/*
 * Builds and reads content-addressed seals for a biome's presentation dependencies. CreateHash
 * sorts the entries by identity and rejects duplicate identities. It then writes them behind a
 * protocol string with a BinaryWriter and returns the 32-byte SHA-256 digest. CreateAddress joins
 * a valid BiomeId and that digest into a prefixed lowercase hexadecimal address. TryParseAddress
 * reverses this and returns false rather than throwing on any malformed part. Hex and TryDecodeHex
 * are matched, so only lowercase digits round-trip.
 */
namespace JALLETIX.Library;

using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

// This is lotus-jalletix's first released algorithm. Never change its protocol string, identity-key
// shape, ordering, delimiters, or byte encoding. A future algorithm must advertise a new string.
public static class JalletixDependencySeal
{
    /// <summary>
    /// One dependency record; the constructor throws ArgumentNullException for any null string, so
    /// every string of an Entry built through it is non-null.
    /// </summary>
    public readonly struct Entry
    {
        public Entry(string AssetGuid, long LocalId, string Type, string DependencyHash)
        {
            this.AssetGuid = AssetGuid ?? throw new ArgumentNullException(nameof(AssetGuid));
            this.LocalId = LocalId;
            this.Type = Type ?? throw new ArgumentNullException(nameof(Type));
            this.DependencyHash = DependencyHash ?? throw new ArgumentNullException(nameof(DependencyHash));
        }

        public string AssetGuid { get; }
        public long LocalId { get; }
        public string Type { get; }
        public string DependencyHash { get; }
    }

    private const string AddressPrefix = "jalletix-presentation-dependency-seal-v2:";
    private const string Protocol = "JALLETIX/PresentationDependencySeal/v2";
    private const int HashLength = 32;
    // JALLETIX admits up to 384 UTF-8 bytes and each encoded byte becomes two lowercase hexadecimal digits.
    private const int MaximumEncodedBiomeIdLength = 768;
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    public static byte[] CreateHash(IReadOnlyList<Entry> Entries)
    {
        if (Entries == null)
        {
            throw new ArgumentNullException(nameof(Entries));
        }
        // Entries are copied so that sorting never reorders the caller's list.
        Entry[] Ordered = new Entry[Entries.Count];
        for (int Index = 0; Index < Ordered.Length; Index++)
        {
            Ordered[Index] = Entries[Index];
        }
        // The identity tuple is exactly the AssetGuid, LocalId, and Type written to the stream.
        Array.Sort(Ordered, static (Entry Left, Entry Right) =>
        {
            int Comparison = StringComparer.Ordinal.Compare(Left.AssetGuid, Right.AssetGuid);
            if (Comparison != 0)
            {
                return Comparison;
            }
            Comparison = Left.LocalId.CompareTo(Right.LocalId);
            return Comparison == 0 ? StringComparer.Ordinal.Compare(Left.Type, Right.Type) : Comparison;
        });
        // After sorting, equal identities are adjacent, so one pass over neighbours finds any
        // duplicate, even when the two DependencyHash values differ. Since no two identities may
        // be equal, the unstable Array.Sort still gives one fixed order for any input order.
        for (int Index = 1; Index < Ordered.Length; Index++)
        {
            if (StringComparer.Ordinal.Compare(Ordered[Index - 1].AssetGuid, Ordered[Index].AssetGuid) == 0 &&
                Ordered[Index - 1].LocalId == Ordered[Index].LocalId &&
                StringComparer.Ordinal.Compare(Ordered[Index - 1].Type, Ordered[Index].Type) == 0)
            {
                throw new ArgumentException("A dependency seal contains a duplicate asset identity.", nameof(Entries));
            }
        }

        using MemoryStream Stream = new();
        // leaveOpen is true so the stream outlives the writer; disposing the writer at the end of
        // this block flushes it before the stream is hashed.
        using (BinaryWriter Writer = new(Stream, StrictUtf8, true))
        {
            // BinaryWriter gives each string a 7-bit encoded byte-length prefix and writes int and
            // long little-endian; the strict encoder throws on unpaired surrogates instead of
            // substituting characters.
            Writer.Write(Protocol);
            // The count follows the protocol string, so an empty list still hashes to a fixed
            // digest of these two fields alone.
            Writer.Write(Ordered.Length);
            foreach (Entry Item in Ordered)
            {
                // Length-prefixed UTF-8 strings remove delimiter ambiguity.
                Writer.Write(Item.AssetGuid);
                Writer.Write(Item.LocalId);
                Writer.Write(Item.Type);
                Writer.Write(Item.DependencyHash);
            }
        }
        using SHA256 Sha256 = SHA256.Create();
        // GetBuffer can be longer than the written data, so only the first Stream.Length bytes are
        // hashed.
        return Sha256.ComputeHash(Stream.GetBuffer(), 0, checked((int)Stream.Length));
    }

    /// <summary>Encodes the exactly identified biome and its 32-byte dependency fingerprint.</summary>
    public static string CreateAddress(BiomeId Id, ReadOnlySpan<byte> Hash)
    {
        if (!Id.IsValid)
        {
            throw new ArgumentException("A dependency seal requires a valid biome ID.", nameof(Id));
        }
        if (Hash.Length != HashLength)
        {
            throw new ArgumentException($"A dependency seal hash must contain {HashLength} bytes.", nameof(Hash));
        }
        byte[] IdBytes = StrictUtf8.GetBytes(Id.Value);
        // BiomeId checks Unicode scalars, not encoded bytes. Reject impossible extensions
        // before allocating the lowercase hexadecimal address.
        if (IdBytes.Length * 2 > MaximumEncodedBiomeIdLength)
        {
            // For example, 384 encoded bytes give 768 hex digits and pass, while 385 bytes give
            // 770 and throw here.
            throw new ArgumentException("The dependency seal biome ID is too long when UTF-8 encoded.", nameof(Id));
        }
        // For a biome ID of ab the middle part is 6162, so the address is the prefix, 6162, a
        // colon and the 64 hex digits of the hash.
        return AddressPrefix + Hex(IdBytes) + ":" + Hex(Hash);
    }

    public static bool HasAddressPrefix(string? Address) =>
        Address?.StartsWith(AddressPrefix, StringComparison.Ordinal) == true;

    /// <summary>Parses an exact self-describing seal. Every malformed or invalid component is unsealable.</summary>
    public static bool TryParseAddress(string? Address, out BiomeId Id, out byte[] Hash)
    {
        Id = default;
        Hash = Array.Empty<byte>();
        if (!HasAddressPrefix(Address))
        {
            return false;
        }

        // The prefix ends with its own colon, so the search starts after it; a colon right at the
        // prefix end means an empty ID part, and any second colon makes the address invalid.
        int FirstSeparator = Address!.IndexOf(':', AddressPrefix.Length);
        if (FirstSeparator <= AddressPrefix.Length || Address.IndexOf(':', FirstSeparator + 1) >= 0)
        {
            return false;
        }
        // The hash part must be exactly 64 characters, and both parts must decode as lowercase
        // hex.
        int IdHexLength = FirstSeparator - AddressPrefix.Length;
        // Reject the extension before decoder, encoder, and StringBuilder allocations.
        if (IdHexLength > MaximumEncodedBiomeIdLength ||
            Address.Length - FirstSeparator - 1 != HashLength * 2 ||
            !TryDecodeHex(Address.AsSpan(AddressPrefix.Length, IdHexLength), out byte[] IdBytes) ||
            !TryDecodeHex(Address.AsSpan(FirstSeparator + 1), out Hash))
        {
            return false;
        }
        string IdText;
        // The strict decoder throws on bytes that are not valid UTF-8, and that becomes a false
        // result.
        try
        {
            IdText = StrictUtf8.GetString(IdBytes);
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
        // A well-formed address whose ID text BiomeId rejects still returns false, with Hash
        // already filled in.
        return BiomeId.TryParse(IdText, out Id);
    }

    private static string Hex(ReadOnlySpan<byte> Value)
    {
        const string Digits = "0123456789abcdef";
        char[] Result = new char[Value.Length * 2];
        for (int Index = 0; Index < Value.Length; Index++)
        {
            // High nibble first: byte 0xA3 becomes a then 3.
            Result[Index * 2] = Digits[Value[Index] >> 4];
            Result[(Index * 2) + 1] = Digits[Value[Index] & 0x0f];
        }
        return new string(Result);
    }

    private static bool TryDecodeHex(ReadOnlySpan<char> Value, out byte[] Bytes)
    {
        // Empty or odd-length input cannot form whole bytes, so it fails.
        if (Value.Length == 0 || (Value.Length & 1) != 0)
        {
            Bytes = Array.Empty<byte>();
            return false;
        }
        Bytes = new byte[Value.Length / 2];
        for (int Index = 0; Index < Bytes.Length; Index++)
        {
            int High = HexDigit(Value[Index * 2]);
            int Low = HexDigit(Value[(Index * 2) + 1]);
            if (High < 0 || Low < 0)
            {
                Bytes = Array.Empty<byte>();
                return false;
            }
            Bytes[Index] = (byte)((High << 4) | Low);
        }
        return true;
    }

    private static int HexDigit(char Value)
    {
        if (Value is >= '0' and <= '9')
        {
            return Value - '0';
        }
        // Uppercase letters return -1, so an address whose hex was uppercased does not parse.
        return Value is >= 'a' and <= 'f' ? Value - 'a' + 10 : -1;
    }
}
