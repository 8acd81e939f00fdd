/*
 * Turns the content tool's data-contract classes into JSON text and back, and checks a parsed
 * request before it is used. Parse and Serialize both use strict UTF-8 without a byte order mark,
 * so text that cannot be encoded fails instead of being silently replaced. Parse accepts any JSON
 * that fits the type; RequireRequest adds the field checks for a request.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace JALLETIX.Library;

/// <summary>
/// The JSON form of the content tool's files (request, catalog and result), through the data
/// contracts their classes declare.
/// </summary>
internal static class NativeContentArtifact
{
    internal const string RequestSchema = "JALLETIX/native-content-request/v1";
    /// <summary>
    /// No byte order mark, and throwOnInvalidBytes is true: text with an unpaired surrogate makes
    /// GetBytes throw rather than write a replacement character.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    internal static T Parse<T>(string Text)
    {
        if (Text == null) throw new ArgumentNullException(nameof(Text));
        var Serializer = new DataContractJsonSerializer(typeof(T));
        using var Input = new MemoryStream(StrictUtf8.GetBytes(Text), false);
        object Value;
        // Only SerializationException becomes InvalidDataException; any other exception from
        // ReadObject passes through unchanged.
        try { Value = Serializer.ReadObject(Input); }
        catch (SerializationException Exception)
        {
            throw new InvalidDataException("The native content file is not valid " + typeof(T).Name + " JSON.", Exception);
        }
        // A JSON null reads back as null, fails the type test and is reported as an empty file.
        return Value is T Typed ? Typed : throw new InvalidDataException("The native content file is empty.");
    }

    internal static string Serialize(object Value)
    {
        if (Value == null) throw new ArgumentNullException(nameof(Value));
        var Serializer = new DataContractJsonSerializer(Value.GetType());
        using var Output = new MemoryStream();
        Serializer.WriteObject(Output, Value);
        // GetBuffer returns the stream's array without copying it, and that array can be longer
        // than the data, so only Output.Length bytes are decoded.
        return StrictUtf8.GetString(Output.GetBuffer(), 0, (int)Output.Length);
    }

    /// <summary>
    /// Checks what the tool relies on before it claims a request: the schema, an id usable as a
    /// folder name, a defined kind, a complete identity, an expiry, and for previews the occurrence
    /// the image is taken of.
    /// </summary>
    internal static void RequireRequest(NativeContentRequest Request)
    {
        if (Request == null) throw new InvalidDataException("The native content request is empty.");
        if (Request.Schema != RequestSchema)
            throw new InvalidDataException("The native content request schema is not '" + RequestSchema + "'.");
        if (!IsFolderName(Request.Id))
            throw new InvalidDataException("The native content request id must be 1 to 128 letters, digits, '-' or '_'.");
        // Enum.IsDefined rejects a numeric kind that has no named member.
        if (!Enum.IsDefined(typeof(NativeContentPickKind), Request.Kind))
            throw new InvalidDataException("The native content request kind is not supported.");
        var Identity = Request.Identity;
        if (Identity == null || Identity.RuntimeSha256 == null || Identity.RuntimeMvid == null ||
            Identity.PeakSha256 == null || Identity.UnityVersion == null || Identity.BundleFile == null ||
            Identity.BundleSha256 == null)
            throw new InvalidDataException("The native content request identity is incomplete.");
        // The expiry only has to be positive ticks; nothing here compares it with the current
        // time.
        if (Request.ExpiresUtcTicks <= 0 || Request.Configuration == null || Request.SeedText == null ||
            Request.SourceId == null || Request.NativeRunSettingsSha256 == null)
            throw new InvalidDataException("The native content request is incomplete.");
        // Every kind except Thumbnail is a preview and has to name a slot, an occurrence, a
        // non-empty source id and an ascent; zero is accepted for each index.
        if (Request.Kind != NativeContentPickKind.Thumbnail &&
            (Request.SlotIndex < 0 || Request.OccurrenceRequestIndex < 0 || Request.SourceId.Length == 0 ||
             Request.Ascent < 0))
            throw new InvalidDataException("The native content preview names no occurrence.");
    }

    /// <summary>
    /// Lowercase hexadecimal, two digits per byte.
    /// </summary>
    internal static string Hex(ReadOnlySpan<byte> Bytes) => Convert.ToHexStringLower(Bytes);

    private static bool IsFolderName(string Value)
    {
        // Only ASCII letters, digits, '-' and '_' are allowed, from 1 to 128 characters, so a
        // valid id can hold no path separator and no dot.
        if (string.IsNullOrEmpty(Value) || Value.Length > 128) return false;
        foreach (char Current in Value)
            if (Current is not (>= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '-' or '_'))
                return false;
        return true;
    }
}
