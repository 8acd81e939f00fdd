/*
 * Identifies one Peak room item operation by generation epoch, layout revision, kind, slot and
 * output. It travels as six trailing elements of an object array, after a protocol marker string.
 * Append writes those elements after any existing data, and Matches and TryRead read them counting
 * from the end, so a leading payload is left untouched.
 */
using System;

namespace JALLETIX.Library;

internal readonly struct PeakRoomItemOperation : IEquatable<PeakRoomItemOperation>
{
  private const string Protocol = "af.jalletix.library/peak-room-item/v1";
  /// <summary>
  /// Rejects an empty epoch, a layout revision of 0, a kind of 0 and a negative slot. TryRead
  /// additionally limits the kind to the Campfire through Honor range.
  /// </summary>
  internal PeakRoomItemOperation(string GenerationEpoch,
      int LayoutRevision,
      PeakRoomItemKind Kind,
      int Slot,
      byte Output)
  {
    if (string.IsNullOrEmpty(GenerationEpoch))
      throw new ArgumentException(null, nameof(GenerationEpoch));
    if (LayoutRevision == 0)
      throw new ArgumentOutOfRangeException(nameof(LayoutRevision));
    if ((byte)Kind == 0 ||
        Slot < 0)
      throw new ArgumentOutOfRangeException(nameof(Slot));
    this.GenerationEpoch = GenerationEpoch;
    this.LayoutRevision = LayoutRevision;
    this.Kind = Kind;
    this.Slot = Slot;
    this.Output = Output;
  }

  internal string GenerationEpoch { get; }
  internal int LayoutRevision { get; }
  internal PeakRoomItemKind Kind { get; }
  internal int Slot { get; }
  internal byte Output { get; }

  /// <summary>
  /// Example: two existing elements give an eight-element array, with the marker at index 2 and the
  /// output at index 7. The checked addition throws on overflow.
  /// </summary>
  internal object[] Append(object[]? Data)
  {
    var count = Data?.Length ?? 0;
    var value = new object[checked(count + 6)];
    if (count != 0) Array.Copy(Data!, value, count);
    value[count] = Protocol;
    value[count + 1] = GenerationEpoch;
    value[count + 2] = LayoutRevision;
    value[count + 3] = (byte)Kind;
    value[count + 4] = Slot;
    value[count + 5] = Output;
    return value;
  }

  /// <summary>
  /// The type patterns need the exact boxed types, so a slot or revision boxed as another numeric
  /// type does not match.
  /// </summary>
  internal bool Matches(object?[]? Data)
  {
    return Data is { Length: >= 6 } &&
        Data[^6] is string protocol &&
        protocol == Protocol &&
        Data[^5] is string epoch &&
        epoch == GenerationEpoch &&
        Data[^4] is int layoutRevision &&
        layoutRevision == LayoutRevision &&
        Data[^3] is byte kind &&
        kind == (byte)Kind &&
        Data[^2] is int slot &&
        slot == Slot &&
        Data[^1] is byte output &&
        output == Output;
  }

  /// <summary>
  /// Reads the same trailing layout as Matches and returns false on any wrong type or out-of-range
  /// field rather than letting the constructor throw.
  /// </summary>
  internal static bool TryRead(object?[]? Data,
      out PeakRoomItemOperation Operation)
  {
    Operation = default;
    if (Data is not { Length: >= 6 }) return false;
    var prefix = Data.Length - 6;
    if (Data[prefix] is not string protocol ||
        protocol != Protocol ||
        Data[prefix + 1] is not string epoch ||
        epoch.Length == 0 ||
        Data[prefix + 2] is not int layoutRevision ||
        layoutRevision == 0 ||
        Data[prefix + 3] is not byte rawKind ||
        rawKind is < (byte)PeakRoomItemKind.Campfire or
            > (byte)PeakRoomItemKind.Honor ||
        Data[prefix + 4] is not int slot ||
        slot < 0 ||
        Data[prefix + 5] is not byte output)
    {
      return false;
    }
    Operation = new PeakRoomItemOperation(epoch,
        layoutRevision,
        (PeakRoomItemKind)rawKind,
        slot,
        output);
    return true;
  }

  /// <summary>
  /// Equality covers the five fields; the constant marker adds nothing to compare.
  /// </summary>
  public bool Equals(PeakRoomItemOperation Other)
  {
    return GenerationEpoch == Other.GenerationEpoch &&
        LayoutRevision == Other.LayoutRevision &&
        Kind == Other.Kind &&
        Slot == Other.Slot &&
        Output == Other.Output;
  }

  public override bool Equals(object? Value)
  {
    return Value is PeakRoomItemOperation other && Equals(other);
  }

  public override int GetHashCode()
  {
    return HashCode.Combine(GenerationEpoch,
        LayoutRevision,
        Kind,
        Slot,
        Output);
  }
}
