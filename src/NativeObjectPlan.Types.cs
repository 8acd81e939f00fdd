/*
 * Immutable, sortable key naming a generated batch either by slot index or by request and target
 * index. Slot keys always carry target -1. Ordering puts every slot key before every hooked key,
 * then sorts by request, then target. ToString zero-pads to three digits: Slot(7) gives "slot/007"
 * and Hooked(4, 12) gives "hooked/004/012".
 */
using System;

namespace JALLETIX.Library;

internal readonly struct GeneratedBatchKey : IEquatable<GeneratedBatchKey>, IComparable<GeneratedBatchKey> {
	internal enum Owner : byte {
		Slot = 0,
		Hooked = 1
	}

	private GeneratedBatchKey(Owner Kind, int RequestIndex, int TargetIndex) {
		this.Kind = Kind;
		this.RequestIndex = RequestIndex;
		this.TargetIndex = TargetIndex;
	}

	internal Owner Kind {
		get;
	}

	internal int RequestIndex {
		get;
	}

	internal int TargetIndex {
		get;
	}

	internal static GeneratedBatchKey Slot(int Index) => new(Owner.Slot, Index, -1);

	internal static GeneratedBatchKey Hooked(int RequestIndex, int TargetIndex) => new(Owner.Hooked, RequestIndex, TargetIndex);

	public bool Equals(GeneratedBatchKey Other) => Kind == Other.Kind && RequestIndex == Other.RequestIndex && TargetIndex == Other.TargetIndex;

	public override bool Equals(object Other) => Other is GeneratedBatchKey Key && Equals(Key);

	/// <summary>
	/// Hashes all three fields, matching Equals.
	/// </summary>
	public override int GetHashCode() => HashCode.Combine((byte)Kind, RequestIndex, TargetIndex);

	public int CompareTo(GeneratedBatchKey Other) {
		// Slot (0) sorts before Hooked (1); for example, Slot(9) precedes Hooked(0, 0).
		int Order = Kind.CompareTo(Other.Kind);
		if (Order == 0) {
			Order = RequestIndex.CompareTo(Other.RequestIndex);
		}
		return Order == 0 ? TargetIndex.CompareTo(Other.TargetIndex) : Order;
	}

	public static bool operator ==(GeneratedBatchKey Left, GeneratedBatchKey Right) => Left.Equals(Right);

	public static bool operator !=(GeneratedBatchKey Left, GeneratedBatchKey Right) => !Left.Equals(Right);

	public override string ToString() {
		return Kind == Owner.Slot
			? "slot/" + RequestIndex.ToString("D3", System.Globalization.CultureInfo.InvariantCulture)
			: "hooked/" + RequestIndex.ToString("D3", System.Globalization.CultureInfo.InvariantCulture) + "/" + TargetIndex.ToString("D3", System.Globalization.CultureInfo.InvariantCulture);
	}
}
