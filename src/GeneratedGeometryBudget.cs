/*
 * Keeps running totals of generated instances, nodes, meshes and mesh bytes for one occurrence,
 * with one entry per flow source and one per other native-output owner. Reserve and
 * ReserveNativeOutput both go through Replace, which takes out the owner's previous entry, adds
 * the new one and throws before any state changes if a cap would be passed. The release methods
 * subtract an owner's entry. ReleaseAll disposes the owners and zeroes the totals.
 * FreezeRealizedOutput hashes the realized output of the flow sources and caches the result until
 * a flow reservation changes.
 */
namespace JALLETIX.Library;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

/// <summary>
/// Occurrence-level reservation ledger for every live source and native output
/// created while geometry manifests are resolved. The caps are checked before a
/// reservation is recorded.
/// </summary>
internal sealed class GeneratedGeometryBudget {
    /// <summary>
    /// Holds the amounts each flow source last added to the totals, so reserving again for the same
    /// owner replaces its share instead of adding to it.
    /// </summary>
    private readonly Dictionary<NativeFlowRuntime, (int Instances, int Nodes, int Meshes, long Bytes)>
        Reservations = new();
    /// <summary>
    /// Same bookkeeping for non-flow owners; changes here leave RealizedFingerprint alone because
    /// the fingerprint only covers flow sources.
    /// </summary>
    private readonly Dictionary<object, (int Instances, int Nodes, int Meshes, long Bytes)> NativeOutputs = new();
    private int Instances;
    private int Nodes;
    private int Meshes;
    private long Bytes;
    /// <summary>
    /// Null means the cached fingerprint is stale and must be recomputed.
    /// </summary>
    private string RealizedFingerprint;

    internal int SourceCount => Reservations.Count;
    /// <summary>
    /// 67108864 is the byte cap that Replace enforces; with 60000000 bytes reserved this yields
    /// 7108864.
    /// </summary>
    internal long RemainingMeshBytes => 67108864L - Bytes;

    internal void Reserve(NativeFlowRuntime Owner, int Instances, int Nodes, int Meshes, long Bytes) {
        // For a new owner Previous stays the all-zero tuple, so Replace adds the full amounts.
        Reservations.TryGetValue(Owner, out var Previous);
        // Replace runs before the dictionary write, so a cap violation leaves both the entry and
        // the totals unchanged.
        Replace(Previous, (Instances, Nodes, Meshes, Bytes));
        Reservations[Owner] = (Instances, Nodes, Meshes, Bytes);
        RealizedFingerprint = null;
    }

    internal void Release(NativeFlowRuntime Owner) {
        // An unknown owner is a no-op, so a second release never subtracts twice.
        if (!Reservations.Remove(Owner, out var Reservation)) return;
        Instances -= Reservation.Instances; Nodes -= Reservation.Nodes;
        Meshes -= Reservation.Meshes; Bytes -= Reservation.Bytes;
        RealizedFingerprint = null;
    }

    /// <summary>
    /// An output that builds no mesh reserves no meshes and no bytes.
    /// </summary>
    internal void ReserveNativeOutput(object Owner, int Instances, int Nodes, int Meshes = 0, long Bytes = 0) {
        NativeOutputs.TryGetValue(Owner, out var Previous);
        Replace(Previous, (Instances, Nodes, Meshes, Bytes));
        NativeOutputs[Owner] = (Instances, Nodes, Meshes, Bytes);
    }

    void Replace((int Instances, int Nodes, int Meshes, long Bytes) Previous,
        (int Instances, int Nodes, int Meshes, long Bytes) Current) {
        // checked turns overflow into an OverflowException instead of a wrapped value that would
        // slip under the cap. Example: 4000 instances, previous 100, current 150 gives 4050 and
        // passes; current 300 gives 4200 and throws.
        var NextInstances = checked(Instances - Previous.Instances + Current.Instances);
        var NextNodes = checked(Nodes - Previous.Nodes + Current.Nodes);
        var NextMeshes = checked(Meshes - Previous.Meshes + Current.Meshes);
        var NextBytes = checked(Bytes - Previous.Bytes + Current.Bytes);
        if (NextInstances > 4096)
            throw new InvalidOperationException("Generated instance count " + NextInstances + " exceeds the occurrence limit of 4096.");
        if (NextNodes > 65536)
            throw new InvalidOperationException("Generated node count " + NextNodes + " exceeds the occurrence limit of 65536.");
        if (NextMeshes > 256)
            throw new InvalidOperationException("Generated mesh count " + NextMeshes + " exceeds the occurrence limit of 256.");
        if (NextBytes > 67108864L)
            throw new InvalidOperationException("Generated mesh storage " + NextBytes + " bytes exceeds the occurrence limit of 67108864 bytes.");
        // Totals are committed only after all four checks pass.
        Instances = NextInstances; Nodes = NextNodes; Meshes = NextMeshes; Bytes = NextBytes;
    }

    internal void ReleaseNativeOutput(object Owner) {
        if (!NativeOutputs.Remove(Owner, out var Reservation)) return;
        Instances -= Reservation.Instances; Nodes -= Reservation.Nodes;
        Meshes -= Reservation.Meshes; Bytes -= Reservation.Bytes;
    }
    internal void SetMeshBytes(NativeFlowRuntime Owner, long Bytes) {
        // The indexer throws if Owner never reserved; counts are kept, only bytes change, and
        // going through Reserve re-applies the caps and clears the fingerprint.
        var Reservation = Reservations[Owner]; Reserve(Owner, Reservation.Instances, Reservation.Nodes, Reservation.Meshes, Bytes);
    }

    /// <summary>
    /// Produces the order-independent fingerprint of every realized native
    /// output in one occurrence. The result is cached until the reservations
    /// change.
    /// </summary>
    internal string FreezeRealizedOutput(Transform OccurrenceRoot) {
        if (RealizedFingerprint != null) return RealizedFingerprint;
        var Outputs = new List<(string RootPath, NativeFlowRuntime Output)>(Reservations.Count);
        // Each source is keyed by its structural path under the occurrence root, and the ordinal
        // sort makes the hash independent of dictionary order.
        foreach (var Output in Reservations.Keys)
            Outputs.Add((DeterministicObjectIdentity.RelativeComponentStructuralPath(
                Output.SourceTransform, OccurrenceRoot), Output));
        Outputs.Sort((Left, Right) =>
            StringComparer.Ordinal.Compare(Left.RootPath, Right.RootPath));
        using var Algorithm = SHA256.Create();
        // Writing into Stream.Null through a CryptoStream keeps only the running SHA-256.
        using var Wrapper = new CryptoStream(Stream.Null, Algorithm, CryptoStreamMode.Write);
        // leaveOpen is true, so disposing the writer flushes its bytes without closing Wrapper
        // before FlushFinalBlock.
        using (var Writer = new BinaryWriter(Wrapper, Encoding.UTF8, true)) {
            // A fixed domain string and the output count prefix the per-output data.
            Writer.Write("JALLETIX/OccurrenceRealizedFlows/v1"); Writer.Write(Outputs.Count);
            foreach (var (RootPath, Output) in Outputs) {
                Writer.Write(RootPath); Output.WriteRealizedOutput(Writer);
            }
        }
        Wrapper.FlushFinalBlock();
        // Produces 64 hex digits with the dashes removed.
        return RealizedFingerprint = BitConverter.ToString(Algorithm.Hash).Replace("-", string.Empty);
    }

    internal void ReleaseAll() {
        List<Exception> Failures = null;
        // Keys are copied to arrays so the loops run over a fixed snapshot, whatever the disposals
        // do to the dictionaries.
        var Outputs = new NativeFlowRuntime[Reservations.Count];
        Reservations.Keys.CopyTo(Outputs, 0);
        var Owners = new object[NativeOutputs.Count];
        NativeOutputs.Keys.CopyTo(Owners, 0);
        foreach (var Output in Outputs)
            CleanupOperations.Capture(ref Failures, Output.Dispose);
        foreach (var Owner in Owners)
            if (Owner is IDisposable Disposable) CleanupOperations.Capture(ref Failures, Disposable.Dispose);
        // The counters are reset even when some disposals failed.
        NativeOutputs.Clear(); Instances = Nodes = Meshes = 0; Bytes = 0;
        ThrowFailures(Failures);
    }
    internal static void ThrowFailures(List<Exception> Failures) {
        // One failure is rethrown through ExceptionPropagation, several are wrapped in an
        // AggregateException, and a null or empty list does nothing.
        if (Failures is { Count: 1 }) ExceptionPropagation.Throw(Failures[0]);
        if (Failures is { Count: > 1 })
            throw new AggregateException("Native flow cleanup failed.", Failures);
    }
}
