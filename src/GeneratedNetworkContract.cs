/*
 * Builds a SHA-256 identity, plus a bounded readable preview, of the network-relevant facts of
 * generated content: occurrence selections, native flow fingerprints, variations, final forces,
 * PhotonView settings, PUN RPC signatures and fake items. Create and CreatePrefab open a
 * ContractWriter, emit typed records in a fixed order and call Complete once. Each field goes into
 * the hash in binary form and into the preview as length-prefixed text. RPC signatures are found
 * by reflection, sorted and cached per component type under a lock. Changing a record kind, the
 * field order or HashDomain changes every resulting hash.
 */
#nullable disable

namespace JALLETIX.Library;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// Protocol identity for runtime facts that influence network setup of
/// generated content but are not executable replicated source code.
/// </summary>
internal sealed class GeneratedNetworkContract {
    /// <summary>
    /// The preview stops growing at 65536 characters, while TotalCharacters keeps counting past it.
    /// </summary>
    const int PreviewCharacterBudget = 64 * 1024;
    const string HashDomain = "JALLETIX/GeneratedNetworkContract/v1";
    /// <summary>
    /// Each record begins by hashing one of these kind bytes, which keeps differently typed records
    /// with equal fields apart.
    /// </summary>
    const byte OccurrenceRecord = 1;
    const byte VariationRecord = 2;
    const byte FinalForceRecord = 3;
    const byte ViewRecord = 4;
    const byte RpcRecord = 5;
    const byte FakeItemRecord = 6;
    /// <summary>
    /// The only kind visible outside this class.
    /// </summary>
    internal const byte NativeActorSourceRecord = 7;
    const byte NativeFlowRecord = 8;
    GeneratedNetworkContract(byte[] Hash, int RecordCount, int TotalCharacters,
        string Preview) {
        this.Hash = Hash;
        this.RecordCount = RecordCount;
        this.TotalCharacters = TotalCharacters;
        this.Preview = Preview;
    }

    /// <summary>
    /// Shared by all contracts and guarded by RpcSignatureCacheLock.
    /// </summary>
    readonly static Dictionary<Type, RpcSignatureSet> RpcSignaturesByComponentType =
        new();
    readonly static object RpcSignatureCacheLock = new();

    internal byte[] Hash { get; }
    internal int RecordCount { get; }
    internal int TotalCharacters { get; }
    internal string Preview { get; }

    /// <summary>
    /// Contract of one occurrence, or of the whole map: occurrence selections,
    /// native sources and flows, variations, custom final forces, synchronized
    /// views and fake items.
    /// </summary>
    internal static GeneratedNetworkContract Create(MapSlot[] Slots, int Index,
        bool IncludeMap,
        IReadOnlyList<(PhotonView View, Transform Root, string Path)> Views,
        IReadOnlyList<(FakeItem Item, string Path)> FakeItems,
        NativeSpawnAdmission NativeActors, Transform NativeSourceRoot = null) {
        // The using disposes the writer after Complete has copied the hash out.
        using var Writer = new ContractWriter();
        WriteSelections(Writer, Slots, Index, IncludeMap, NativeActors, NativeSourceRoot);
        foreach (var (View, Root, Path) in Views)
            WriteView(Writer, View, Root, Path);
        foreach (var (Item, Path) in FakeItems)
            WriteFakeItem(Writer, Item, Path);
        return Writer.Complete();
    }

    /// <summary>
    /// Prefab contract: metadata and replicated components inside one prefab.
    /// </summary>
    internal static GeneratedNetworkContract CreatePrefab(GameObject Root,
        IReadOnlyList<PhotonView> Views) {
        using var Writer = new ContractWriter();
        foreach (var View in Views)
            WriteView(Writer, View, Root.transform,
                DeterministicObjectIdentity.RelativeTypedComponentStructuralPath(View, Root.transform));
        return Writer.Complete();
    }

    static void WriteSelections(ContractWriter Writer, MapSlot[] Slots, int Index,
        bool IncludeMap, NativeSpawnAdmission NativeActors, Transform NativeSourceRoot) {
        // With IncludeMap every slot is visited; otherwise only Index. Example: 5 slots, Index 2,
        // IncludeMap false gives Start 2 and End 3.
        int Start = IncludeMap ? 0 : Index;
        int End = IncludeMap ? Slots.Length : Index + 1;
        for (int Slot = Start; Slot < End; Slot++) {
            var Occurrence = Slots[Slot].Occurrence;
            // Adjacent slots of the same occurrence are skipped, so slots 3 and 4 sharing one
            // occurrence produce one record at 3.
            if (Slot > Start && Slots[Slot - 1].Occurrence == Occurrence) continue;
            var Members = Occurrence.Slots;
            // The label is the first member's index; the hashed fields are the first and last
            // member indices and the variation count.
            Writer.StartRecord(OccurrenceRecord, "occurrence",
                Members[0].Index.ToString(CultureInfo.InvariantCulture));
            Writer.Write(Members[0].Index);
            Writer.Write(Members[Members.Count - 1].Index);
            Writer.Write(Occurrence.Variations.Count);
            NativeActors.WriteSourceNetworkContract(Writer, Occurrence, NativeSourceRoot);
            // A native-flow record is written only without a NativeSourceRoot and when the budget
            // has flow sources; its single field is the frozen fingerprint.
            if (NativeSourceRoot == null && Occurrence.GeometryBudget.SourceCount != 0) {
                Writer.StartRecord(NativeFlowRecord, "native-flow",
                    Occurrence.RequestIndex.ToString(CultureInfo.InvariantCulture));
                Writer.Write(Occurrence.GeometryBudget.FreezeRealizedOutput(
                    Occurrence.Container));
            }
            for (int Variation = 0; Variation < Occurrence.Variations.Count;
                    Variation++) {
                var Selection = Occurrence.Variations[Variation];
                Writer.StartRecord(VariationRecord, "variation", Selection.RootPath);
                // The position is hashed too, so reordering the same variations changes the
                // contract.
                Writer.Write(Variation);
                Writer.Write(Selection.Id);
                Writer.Write(Selection.RootPath);
            }
            foreach (var Member in Members) {
                var Resolved = Member.CustomResolved;
                // Members with no custom resolution add no final-force record.
                if (Resolved == null) continue;
                Writer.StartRecord(FinalForceRecord, "final-force",
                    Member.Index.ToString(CultureInfo.InvariantCulture));
                Resolved.FinalForce.WriteNetworkIdentity(Writer);
            }
        }
    }

    static void WriteView(ContractWriter Writer, PhotonView View, Transform Root,
            string Path) {
        // Unity's bool conversion also rejects destroyed objects.
        if (!View || !Root)
            throw new InvalidOperationException(
                "A synchronized PhotonView contract lost its batch root.");
        Writer.StartRecord(ViewRecord, "view", Path);
        Writer.Write(View.Group);
        Writer.Write(View.Prefix);
        Writer.Write((int)View.Synchronization);
        Writer.Write((int)View.OwnershipTransfer);
        Writer.Write((int)View.observableSearch);
        var Components = View.ObservedComponents;
        // The presence flag keeps a null list distinct from an empty one.
        Writer.Write(Components != null);
        if (Components != null) {
            Writer.Write(Components.Count);
            for (int Index = 0; Index < Components.Count; Index++) {
                var Component = Components[Index];
                // Through Unity's implicit bool conversion this records whether the slot holds a
                // live component; a dead slot writes nothing more.
                Writer.Write(Component);
                if (!Component) continue;
                string ComponentPath;
                try {
                    ComponentPath = DeterministicObjectIdentity
                        .RelativeTypedComponentStructuralPath(Component, Root);
                } catch (InvalidOperationException Exception) {
                    throw new InvalidOperationException(
                        "PhotonView '" + Path + "' observed component " + Index +
                        " is outside its synchronized batch root.", Exception);
                }
                Writer.Write(ComponentPath);
                Writer.Write(DeterministicObjectIdentity
                    .StableTypeName(Component.GetType()));
            }
        }
        // The nearest Item on the view or an ancestor is recorded as a liveness flag, followed by
        // its itemID when present.
        var Item = FindItemOwner(View.transform);
        Writer.Write(Item);
        if (Item) Writer.Write(Item.itemID);
        WriteRpcComponents(Writer, View, Path);
    }

    static void WriteRpcComponents(ContractWriter Writer, PhotonView View,
            string ViewPath) {
        // Every MonoBehaviour on the view's GameObject is checked in GetComponents order, and one
        // rpc record is written for each component with at least one PunRPC method.
        foreach (var Component in View.GetComponents<MonoBehaviour>()) {
            if (!Component) continue;
            var Type = Component.GetType();
            var Signatures = GetRpcSignatures(Type);
            if (Signatures.Count == 0) continue;
            Writer.StartRecord(RpcRecord, "rpc", ViewPath);
            Writer.Write(Signatures.ComponentTypeName);
            Signatures.Write(Writer);
        }
    }

    static RpcSignatureSet GetRpcSignatures(Type Type) {
        // Lookup, reflection and insertion all happen under the lock, so concurrent callers never
        // add the same type twice.
        lock (RpcSignatureCacheLock) {
            if (RpcSignaturesByComponentType.TryGetValue(Type, out var Cached))
                return Cached;
            var Methods = Type.GetMethods(BindingFlags.Instance | BindingFlags.Public |
                BindingFlags.NonPublic);
            var Signatures = CreateRpcSignatures(Type, Methods);
            RpcSignaturesByComponentType.Add(Type, Signatures);
            return Signatures;
        }
    }

    static RpcSignatureSet CreateRpcSignatures(Type Type, MethodInfo[] Methods) {
        var Signatures = new List<RpcSignature>();
        foreach (var Method in Methods) {
            if (!Method.IsDefined(typeof(PunRPC), false)) continue;
            Signatures.Add(new RpcSignature(Method));
        }
        // Sorting removes any dependence on the order in which reflection returns methods.
        Signatures.Sort(RpcSignature.Compare);
        return new RpcSignatureSet(DeterministicObjectIdentity.StableTypeName(Type),
            Signatures.ToArray());
    }

    static Item FindItemOwner(Transform Value) {
        // The walk ends at the scene root, whose parent is null.
        for (Transform Current = Value; Current; Current = Current.parent)
            if (Current.TryGetComponent<Item>(out var Owner)) return Owner;
        return null;
    }

    static void WriteFakeItem(ContractWriter Writer, FakeItem Item, string Path) {
        // Throws rather than write a fake item that is destroyed or has no real prefab, since its
        // itemID is the only hashed field.
        if (!Item) throw new InvalidOperationException(
            "Synchronized FakeItem '" + Path + "' was destroyed before contract construction.");
        if (!Item.realItemPrefab)
            throw new InvalidOperationException("Synchronized FakeItem '" + Path +
                "' has no real item prefab.");
        Writer.StartRecord(FakeItemRecord, "fake-item", Path);
        Writer.Write(Item.realItemPrefab.itemID);
    }

    sealed class RpcSignatureSet {
        readonly RpcSignature[] Signatures;

        internal RpcSignatureSet(string ComponentTypeName,
                RpcSignature[] Signatures) {
            this.ComponentTypeName = ComponentTypeName;
            this.Signatures = Signatures;
        }

        internal string ComponentTypeName { get; }
        internal int Count => Signatures.Length;
        internal void Write(ContractWriter Writer) {
            Writer.Write(Signatures.Length);
            foreach (var Signature in Signatures) Signature.Write(Writer);
        }
    }

    readonly struct RpcSignature {
        readonly string DeclaringTypeName, MethodName, ReturnTypeName;
        readonly int GenericArity; readonly string[] ParameterTypeNames;

        internal RpcSignature(MethodInfo Method) {
            DeclaringTypeName =
                DeterministicObjectIdentity.StableTypeName(Method.DeclaringType);
            MethodName = Method.Name;
            ReturnTypeName =
                DeterministicObjectIdentity.StableTypeName(Method.ReturnType);
            // Non-generic methods get arity 0.
            GenericArity = Method.IsGenericMethodDefinition
                ? Method.GetGenericArguments().Length : 0;
            var Parameters = Method.GetParameters();
            ParameterTypeNames = new string[Parameters.Length];
            for (int Index = 0; Index < Parameters.Length; Index++)
                ParameterTypeNames[Index] = DeterministicObjectIdentity
                    .StableTypeName(Parameters[Index].ParameterType);
        }

        /// <summary>
        /// Orders by declaring type, name, return type, generic arity, parameter count, then
        /// parameter type names pairwise, all ordinal; 0 means every part matched.
        /// </summary>
        internal static int Compare(RpcSignature Left, RpcSignature Right) {
            int Compared = StringComparer.Ordinal.Compare(
                Left.DeclaringTypeName, Right.DeclaringTypeName);
            if (Compared != 0) return Compared;
            Compared = StringComparer.Ordinal.Compare(Left.MethodName, Right.MethodName);
            if (Compared != 0) return Compared;
            Compared = StringComparer.Ordinal.Compare(
                Left.ReturnTypeName, Right.ReturnTypeName);
            if (Compared != 0) return Compared;
            Compared = Left.GenericArity.CompareTo(Right.GenericArity);
            if (Compared != 0) return Compared;
            Compared = Left.ParameterTypeNames.Length.CompareTo(
                Right.ParameterTypeNames.Length);
            if (Compared != 0) return Compared;
            for (int Index = 0; Index < Left.ParameterTypeNames.Length; Index++) {
                Compared = StringComparer.Ordinal.Compare(Left.ParameterTypeNames[Index],
                    Right.ParameterTypeNames[Index]);
                if (Compared != 0) return Compared;
            }
            return 0;
        }

        internal void Write(ContractWriter Writer) {
            Writer.Write(DeclaringTypeName);
            Writer.Write(MethodName);
            Writer.Write(ReturnTypeName);
            Writer.Write(GenericArity);
            Writer.Write(ParameterTypeNames.Length);
            foreach (var Name in ParameterTypeNames) Writer.Write(Name);
        }
    }

    /// <summary>
    /// Every Write feeds both the hash and the preview; the writer accepts records until Complete
    /// and must then be disposed.
    /// </summary>
    internal sealed class ContractWriter : IDisposable {
        readonly SHA256 HashAlgorithm = SHA256.Create();
        readonly CryptoStream HashStream;
        readonly BinaryWriter HashWriter;
        readonly StringBuilder Preview = new();
        int RecordCount;
        int TotalCharacters;
        bool Completed;

        internal ContractWriter() {
            HashStream = new CryptoStream(Stream.Null, HashAlgorithm,
                CryptoStreamMode.Write);
            HashWriter = new BinaryWriter(HashStream, Encoding.UTF8, true);
            // A leading version byte and the domain string keep these hashes apart from any other
            // stream hashed the same way.
            HashWriter.Write((byte)1);
            HashWriter.Write(HashDomain);
        }

        internal void StartRecord(byte Kind, string Name, string Label = null) {
            if (Completed)
                throw new InvalidOperationException(
                    "A generated network contract is already complete.");
            // Only Kind reaches the hash; Name and Label go only into the preview. Example:
            // StartRecord(1, "occurrence", "3") then Write(3) appends "occurrence@1:3;1:3".
            HashWriter.Write(Kind);
            // "|" separates records in the preview, never before the first.
            if (RecordCount != 0) AppendEvidence("|");
            RecordCount = checked(RecordCount + 1);
            AppendEvidence(Name);
            if (Label == null) return;
            AppendEvidence("@");
            AppendEvidence(Label.Length.ToString(CultureInfo.InvariantCulture));
            AppendEvidence(":");
            AppendEvidence(Label);
        }

        internal void Write(bool Value) {
            HashWriter.Write(Value);
            AppendField(Value ? "1" : "0");
        }

        internal void Write(byte Value) {
            HashWriter.Write(Value);
            AppendField(Value.ToString(CultureInfo.InvariantCulture));
        }

        internal void Write(ushort Value) {
            HashWriter.Write(Value);
            AppendField(Value.ToString(CultureInfo.InvariantCulture));
        }

        internal void Write(int Value) {
            HashWriter.Write(Value);
            AppendField(Value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// BinaryWriter length-prefixes the string in the hash and throws on null.
        /// </summary>
        internal void Write(string Value) {
            HashWriter.Write(Value);
            AppendField(Value);
        }

        /// <summary>
        /// A pose goes into the hash only, adding nothing to the preview or TotalCharacters.
        /// </summary>
        internal void WritePose(Pose Value) => ManifestEncoding.WritePose(HashWriter, Value);

        internal GeneratedNetworkContract Complete() {
            if (Completed)
                throw new InvalidOperationException(
                    "A generated network contract completed twice.");
            // The record count trails the data, so dropping a trailing record changes the hash.
            HashWriter.Write(RecordCount);
            HashWriter.Flush();
            // FlushFinalBlock finalizes the digest so Hash can be read; Completed then blocks
            // further records and a second Complete.
            HashStream.FlushFinalBlock();
            Completed = true;
            var CompletedHash = HashAlgorithm.Hash ??
                throw new InvalidOperationException(
                    "A generated network contract produced no hash.");
            // The hash is cloned so the contract keeps its own bytes after the algorithm is
            // disposed.
            return new GeneratedNetworkContract((byte[])CompletedHash.Clone(),
                RecordCount, TotalCharacters, Preview.ToString());
        }

        void AppendField(string Value) {
            AppendEvidence(";");
            AppendEvidence(Value.Length.ToString(CultureInfo.InvariantCulture));
            AppendEvidence(":");
            AppendEvidence(Value);
        }

        void AppendEvidence(string Value) {
            TotalCharacters = checked(TotalCharacters + Value.Length);
            // Truncates at the budget: with 65530 characters held, a 10-character value adds only
            // its first 6.
            int Available = PreviewCharacterBudget - Preview.Length;
            if (Available > 0)
                Preview.Append(Value, 0, Math.Min(Available, Value.Length));
        }

        public void Dispose() {
            // The writer was opened with leaveOpen, so the stream and the algorithm are each
            // disposed explicitly after it.
            HashWriter.Dispose();
            HashStream.Dispose();
            HashAlgorithm.Dispose();
        }
    }
}
