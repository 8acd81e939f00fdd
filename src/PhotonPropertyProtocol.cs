/*
 * Nested object arrays are copied and compared recursively, while byte, int and float arrays are
 * cloned and compared element by element. A run value wraps a payload as epoch, revision and
 * payload, so a reader rejects values from another run.
 */
namespace JALLETIX.Library;

// Snapshot and compare the supported Photon custom-property carriers.
internal static class PhotonPropertyProtocol
{
    internal const string StatePrefix = "af.jalletix.library/state/";

    /// <summary>
    /// Only these array types are copied; any other reference value is returned as the same
    /// instance.
    /// </summary>
    internal static object Snapshot(object value)
    {
        if (value is byte[] bytes) return (byte[])bytes.Clone();
        if (value is int[] ints) return (int[])ints.Clone();
        if (value is float[] floats) return (float[])floats.Clone();
        if (!(value is object[] values)) return value;
        object[] copy = new object[values.Length];
        for (int I = 0; I < values.Length; I++)
            copy[I] = Snapshot(values[I]);
        return copy;
    }

    /// <summary>
    /// The runtime array type must match: expected byte[] {1, 2} against actual int[] {1, 2} is
    /// false. Non-array values fall back to Equals.
    /// </summary>
    internal static bool SameValue(object actual, object expected)
    {
        if (expected is byte[] bytes)
        {
            if (!(actual is byte[] actualBytes) || actualBytes.Length != bytes.Length) return false;
            for (int I = 0; I < bytes.Length; I++)
                if (actualBytes[I] != bytes[I]) return false;
            return true;
        }

        if (expected is int[] ints)
        {
            if (!(actual is int[] actualInts) || actualInts.Length != ints.Length) return false;
            for (int I = 0; I < ints.Length; I++)
                if (actualInts[I] != ints[I]) return false;
            return true;
        }

        if (expected is float[] floats)
        {
            if (!(actual is float[] actualFloats) || actualFloats.Length != floats.Length) return false;
            for (int I = 0; I < floats.Length; I++)
                if (actualFloats[I] != floats[I]) return false;
            return true;
        }

        if (!(expected is object[] values)) return Equals(actual, expected);
        if (!(actual is object[] actualValues) || actualValues.Length != values.Length) return false;
        for (int I = 0; I < values.Length; I++)
            if (!SameValue(actualValues[I], values[I])) return false;
        return true;
    }

    internal static object[] RunValue(string epoch, int revision, object value)
    {
        return new object[] { epoch, revision, value };
    }

    /// <summary>
    /// A missing payload never matches, even when the expected value is null.
    /// </summary>
    internal static bool SameRunValue(object value, string epoch, int revision, object expected)
    {
        if (!(value is object[] values) || values.Length != 3 ||
            !(values[0] is string actualEpoch) || actualEpoch != epoch ||
            !(values[1] is int actualRevision) || actualRevision != revision ||
            values[2] == null)
            return false;
        return SameValue(values[2], expected);
    }

    /// <summary>
    /// A null payload also fails, because the is T pattern never matches null.
    /// </summary>
    internal static bool TryReadRunValue<T>(
        object value,
        string epoch,
        int revision,
        out T result)
    {
        result = default;
        if (value is object[] values && values.Length == 3 &&
            values[0] is string actualEpoch && actualEpoch == epoch &&
            values[1] is int actualRevision && actualRevision == revision &&
            values[2] is T actualValue)
        {
            result = actualValue;
            return true;
        }
        return false;
    }
}
