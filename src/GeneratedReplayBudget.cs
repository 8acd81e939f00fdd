/*
 * Keeps a byte reservation per owner object and a running total, held under a fixed cap. Reserve
 * checks the new total before changing any entry, and it can also absorb another owner's
 * reservation.
 */
namespace JALLETIX.Library {
    using System;
    using HarmonyLib;

    internal sealed class GeneratedReplayBudget
    {
        private const int MaximumRetainedBytes = 4 * 64 * 1024;
        private readonly System.Collections.Generic.Dictionary<object, int> Reservations = new();
        private int RetainedBytes;

        internal int Bytes(object Owner) { return Reservations.TryGetValue(Owner, out var Value) ? Value : 0; }

        internal void Reserve(object Owner, int Bytes, object Transfer = null)
        {
            if (Bytes < 0) { throw new ArgumentOutOfRangeException(nameof(Bytes)); }
            int Current = this.Bytes(Owner);
            int Source = Transfer == null || Transfer == Owner ? 0 : this.Bytes(Transfer);
            // Subtracts the old amounts before adding the new one: total 1000, owner 200, transfer
            // 300, new 500 gives 1000. Overflow throws.
            int NextTotal = checked(RetainedBytes - Current - Source + Bytes);
            // Throws before any entry changes, so a rejected call leaves the reservations and the
            // total as they were.
            if (NextTotal > MaximumRetainedBytes) { throw new InvalidOperationException("Generated replay state exceeds the retained network budget."); }
            if (Transfer != null && Transfer != Owner) { Reservations.Remove(Transfer); }
            // A zero reservation removes the entry, and Bytes still reports 0 for that owner.
            if (Bytes == 0) { Reservations.Remove(Owner); } else { Reservations[Owner] = Bytes; }
            RetainedBytes = NextTotal;
        }
    }
}
