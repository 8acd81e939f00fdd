/*
 * Holds an immutable, ordered list of at most four entries, each pairing a positive view id with a
 * raw type from 0 to 3. Once an entry is accepted, the list is tied to one checkpoint index.
 * Append and Extend return new ledgers instead of changing this one, and Empty starts with
 * checkpoint -1, meaning not yet bound. ToPayload flattens the ledger to the checkpoint, an id
 * array and a type array, in entry order.
 */
using System;

namespace JALLETIX.Library;

internal sealed class PeakBestowLedger
{
    private readonly Entry[] Entries;

    private PeakBestowLedger(int CheckpointIndex, Entry[] Entries)
    {
        this.CheckpointIndex = CheckpointIndex;
        this.Entries = Entries;
    }

    internal int CheckpointIndex { get; }

    internal int Count => Entries.Length;

    /// <summary>
    /// Replays the entries in order with a bitmask of types already taken, and replaces a taken raw
    /// type with the lowest free one. For example, raw types 2, 2, 0 resolve to 2, 0, 1. With at
    /// most four entries and four types, a free type always exists.
    /// </summary>
    internal int CanonicalTypeAt(int Index)
    {
        if (Index < 0 || Index >= Entries.Length)
            throw new ArgumentOutOfRangeException(nameof(Index));
        var Used = 0;
        for (var Position = 0; Position <= Index; Position++)
        {
            var RawType = Entries[Position].RawType;
            if ((Used & (1 << RawType)) != 0)
            {
                RawType = 0;
                while ((Used & (1 << RawType)) != 0)
                    RawType++;
            }
            Used |= 1 << RawType;
            if (Position == Index)
                return RawType;
        }
        throw new InvalidOperationException(
            "A Peak bestow canonical type is unavailable.");
    }

    internal bool CanAppend(int CheckpointIndex, int ViewId, int RawType)
    {
        // A stored checkpoint of -1 accepts any non-negative checkpoint, and a bound ledger only
        // accepts its own. The four-entry cap keeps CanonicalTypeAt able to find a free type.
        if (CheckpointIndex < 0 || ViewId <= 0 || RawType is < 0 or > 3 ||
            Entries.Length >= 4 || this.CheckpointIndex != -1 &&
            this.CheckpointIndex != CheckpointIndex)
            return false;
        for (var Position = 0; Position < Entries.Length; Position++)
        {
            if (Entries[Position].ViewId == ViewId)
                return false;
        }
        return true;
    }

    internal PeakBestowLedger Append(
        int CheckpointIndex,
        int ViewId,
        int RawType)
    {
        if (!CanAppend(CheckpointIndex, ViewId, RawType))
            throw new InvalidOperationException(
                "A Peak bestow ledger append is invalid.");
        var Accepted = new Entry[Entries.Length + 1];
        Array.Copy(Entries, Accepted, Entries.Length);
        Accepted[^1] = new Entry(ViewId, RawType);
        return new PeakBestowLedger(CheckpointIndex, Accepted);
    }

    internal PeakBestowLedger Extend(
        int CheckpointIndex,
        int[] ViewIds,
        int[] RawTypes)
    {
        // The submission must be at least as long as the accepted entries, so a ledger can grow or
        // stay the same but never shrink.
        if (CheckpointIndex < 0 || ViewIds.Length is < 1 or > 4 ||
            ViewIds.Length != RawTypes.Length || (this.CheckpointIndex != -1 &&
                this.CheckpointIndex != CheckpointIndex) ||
            Entries.Length > ViewIds.Length)
            throw new InvalidOperationException(
                "A Peak bestow ledger extension is invalid.");
        // A null array marks an equal-length submission, so the loop only validates it and no copy
        // is built.
        var Accepted = Entries.Length == ViewIds.Length ? null :
            new Entry[ViewIds.Length];
        for (var Position = 0; Position < ViewIds.Length; Position++)
        {
            var RawType = RawTypes[Position];
            if (ViewIds[Position] <= 0 || RawType is < 0 or > 3)
                throw new InvalidOperationException(
                    "A Peak bestow ledger contains an invalid entry.");
            for (var Previous = 0; Previous < Position; Previous++)
            {
                if (ViewIds[Previous] == ViewIds[Position])
                    throw new InvalidOperationException(
                        "A Peak bestow ledger repeats a submitted PhotonView.");
            }
            // Earlier accepted entries must reappear unchanged at the same positions, and only the
            // tail beyond them is new.
            if (Position < Entries.Length &&
                (Entries[Position].ViewId != ViewIds[Position] ||
                    Entries[Position].RawType != RawType))
                throw new InvalidOperationException(
                    "A Peak bestow ledger changed its accepted prefix.");
            if (Accepted != null)
                Accepted[Position] = new Entry(ViewIds[Position], RawType);
        }
        // Returning the same instance lets callers detect that nothing was added.
        return Accepted == null ? this :
            new PeakBestowLedger(CheckpointIndex, Accepted);
    }

    internal bool TryGetRawType(int ViewId, out int RawType)
    {
        for (var Position = 0; Position < Entries.Length; Position++)
        {
            if (Entries[Position].ViewId != ViewId)
                continue;
            RawType = Entries[Position].RawType;
            return true;
        }
        // -1 lies outside the valid 0 to 3 range, so it cannot be mistaken for a real type.
        RawType = -1;
        return false;
    }

    internal object[] ToPayload()
    {
        var ViewIds = new int[Entries.Length];
        var RawTypes = new int[Entries.Length];
        for (var Position = 0; Position < Entries.Length; Position++)
        {
            ViewIds[Position] = Entries[Position].ViewId;
            RawTypes[Position] = Entries[Position].RawType;
        }
        return [CheckpointIndex, ViewIds, RawTypes];
    }

    internal static PeakBestowLedger Empty { get; } =
        new(-1, []);

    private readonly struct Entry(int ViewId, int RawType)
    {
        internal int ViewId { get; } = ViewId;

        internal int RawType { get; } = RawType;
    }
}
