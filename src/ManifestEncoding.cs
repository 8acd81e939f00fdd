/*
 * Writes poses, vectors, scalars and colors to a BinaryWriter as fixed-point integers, and hashes
 * a manifest written by a caller with SHA-256 into a hex revision. Rounding to four decimals and
 * giving each quaternion one fixed sign make values that differ only in float noise or in
 * quaternion sign produce the same bytes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace JALLETIX.Library;

internal static class ManifestEncoding
{
    /// <summary>
    /// No byte-order mark, and the encoder throws on invalid text such as lone surrogates instead
    /// of replacing it.
    /// </summary>
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

    internal static void WritePose(BinaryWriter Writer, Pose Value)
    {
        WriteVector(Writer, Value.position);
        Quaternion rotation = Normalize(Value.rotation);
        WriteQuantized(Writer, rotation.x);
        WriteQuantized(Writer, rotation.y);
        WriteQuantized(Writer, rotation.z);
        WriteQuantized(Writer, rotation.w);
    }

    internal static void WriteVector(BinaryWriter Writer, Vector3 Value)
    {
        WriteQuantized(Writer, Value.x);
        WriteQuantized(Writer, Value.y);
        WriteQuantized(Writer, Value.z);
    }

    internal static void WriteScalar(BinaryWriter Writer, float Value)
    {
        WriteQuantized(Writer, Value);
    }

    internal static void WriteColor(BinaryWriter Writer, Color Value)
    {
        WriteScalar(Writer, Value.r);
        WriteScalar(Writer, Value.g);
        WriteScalar(Writer, Value.b);
        WriteScalar(Writer, Value.a);
    }

    internal static bool CanEncode(float Value)
    {
        return JalletixAuthoringValueContract.CanEncode(Value);
    }

    internal static bool CanEncodeExactly(float Value)
    {
        return JalletixAuthoringValueContract.CanEncodeExactly(Value);
    }

    internal static string CreateRevision(Action<BinaryWriter> WriteManifest)
    {
        return NativeContentArtifact.Hex(Hash(WriteManifest));
    }

    internal static byte[] Hash(Action<BinaryWriter> WriteManifest)
    {
        using SHA256 sha = SHA256.Create();
        using (CryptoStream stream = new(Stream.Null, sha, CryptoStreamMode.Write))
        using (BinaryWriter writer = new(stream, StrictUtf8))
        {
            WriteManifest(writer);
        }
        return sha.Hash!;
    }

    private static void WriteQuantized(BinaryWriter Writer, float Value)
    {
        // Scales by 10000 and rounds halves away from zero, so 1.23456 becomes 12346; checked
        // makes NaN or values beyond the long range throw instead of wrapping.
        Writer.Write(checked((long)Math.Round(Value * 10000D, MidpointRounding.AwayFromZero)));
    }

    private static Quaternion Normalize(Quaternion Value)
    {
        double magnitude = Math.Sqrt((double)(Value.x * Value.x + Value.y * Value.y + Value.z * Value.z + Value.w * Value.w));
        // A zero, NaN or infinite length cannot be normalized, so it throws.
        if (magnitude == 0D || double.IsNaN(magnitude) || double.IsInfinity(magnitude))
        {
            throw new InvalidOperationException("A segment pose contains an invalid rotation.");
        }
        Quaternion normalized = new((float)(Value.x / magnitude), (float)(Value.y / magnitude), (float)(Value.z / magnitude), (float)(Value.w / magnitude));
        // q and -q are the same rotation; this keeps the one with positive w, breaking ties on z,
        // then y, then x, so both forms encode identically.
        if (normalized.w < 0F || (normalized.w == 0F && (normalized.z < 0F || (normalized.z == 0F && (normalized.y < 0F || (normalized.y == 0F && normalized.x < 0F)))))) { normalized = new Quaternion(-normalized.x, -normalized.y, -normalized.z, -normalized.w); }
        return normalized;
    }
}
