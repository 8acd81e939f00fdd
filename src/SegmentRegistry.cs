/*
 * Collects custom biomes, segments and biome groups in batches, then seals them into a startup
 * revision and later a final revision plus a read-only snapshot. RegisterBatch checks a batch
 * against everything already pending and commits all of it or none of it. UnregisterBatch and
 * ValidateBatch work only on objects that are still the exact instances a batch committed.
 * SealStartup must run before PublishFinal, and RegisterBatch is refused once the startup revision
 * exists. Both revisions hash the pending contents in ordinal ID order, so the order of
 * registration does not change the result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace JALLETIX.Library
{
    /// <summary>
    /// Static state shared by every caller, with no locking, so calls are expected to come from one
    /// thread in the order register, seal startup, publish final.
    /// </summary>
    internal static class SegmentRegistry
    {
        /// <summary>
        /// Written first into the final revision stream, so changing this string changes every
        /// final revision.
        /// </summary>
        internal const string Protocol = "af.jalletix.library/segment-registry/v18";
        /// <summary>
        /// Written first into the startup revision in place of Protocol, which keeps a startup
        /// revision from matching a final one built from the same contents.
        /// </summary>
        private const string StartupProtocol = "af.jalletix.library/segment-registry/startup/v12";
        /// <summary>
        /// Upper bound in UTF-16 code units, so a character outside the Basic Multilingual Plane
        /// uses two of the 128.
        /// </summary>
        private const int MaximumTokenLength = 128;
        /// <summary>
        /// Keyed by biome ID with ordinal comparison, so IDs differing only in case are distinct
        /// keys.
        /// </summary>
        private static readonly Dictionary<string, RegisteredBiome> PendingBiomes = new(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by segment ID; RegisterBatch adds to it only after a whole batch has validated.
        /// </summary>
        private static readonly Dictionary<string, RegisteredSegment> Pending = new(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by the owner biome ID of each group, so two groups in one registry cannot share an
        /// owner.
        /// </summary>
        private static readonly Dictionary<string, RegisteredBiomeGroup> PendingGroups = new(StringComparer.Ordinal);
        /// <summary>
        /// Set only by PublishFinal; its presence also blocks UnregisterBatch and a second publish.
        /// </summary>
        private static SegmentRegistrySnapshot Published;
        private static string PublishedRevision;
        /// <summary>
        /// Once set by SealStartup, RegisterBatch refuses new batches.
        /// </summary>
        private static string StartupRevision;

        internal static string ManifestRevision =>
            PublishedRevision ?? throw new InvalidOperationException("The segment registry has not been sealed.");

        internal static string StartupManifestRevision =>
            StartupRevision ?? throw new InvalidOperationException("The startup segment registry has not been sealed.");

        /// <summary>
        /// Checks every definition, works out the new objects against copies of the pending state,
        /// and commits them to the pending dictionaries only in the final steps. On any failure it
        /// undoes what this call added and rethrows. The returned batch is the handle that
        /// UnregisterBatch and ValidateBatch later require.
        /// </summary>
        internal static SegmentRegistrationBatch RegisterBatch(
            IReadOnlyList<CustomBiomeDefinition> BiomeDefinitions,
            IReadOnlyList<CustomSegmentDefinition> SegmentDefinitions,
            IReadOnlyList<JalletixBiomeGroupContract> GroupDefinitions)
        {
            if (BiomeDefinitions is null) throw new ArgumentNullException(nameof(BiomeDefinitions));
            if (SegmentDefinitions is null) throw new ArgumentNullException(nameof(SegmentDefinitions));
            if (GroupDefinitions is null) throw new ArgumentNullException(nameof(GroupDefinitions));
            // Shape checks run before the sealed check, so a malformed definition reports an
            // argument error even after startup sealing.
            foreach (var biome in BiomeDefinitions) ValidateBiomeDefinition(biome);
            foreach (var definition in SegmentDefinitions) ValidateSegmentDefinition(definition);
            if (StartupRevision is not null) throw new InvalidOperationException("The startup segment registry is sealed.");
            // Maps each identifier already pending to the biome that owns it, so the new IDs below
            // are checked against earlier batches as well as this one.
            var identifiers = IdentifierOwners();
            foreach (var biome in BiomeDefinitions) ClaimIdentifier(identifiers, biome.Id, biome.Id);
            // A segment ID is owned by its biome. A segment whose ID equals its own biome ID
            // passes, because ClaimIdentifier accepts a repeat claim by the same biome.
            foreach (var definition in SegmentDefinitions) ClaimIdentifier(identifiers, definition.Id, definition.BiomeId);
            // Runs after every exact ID in the batch is claimed, so a type alias also conflicts
            // with exact IDs that appear later in the same batch.
            foreach (var definition in SegmentDefinitions)
                ValidateTypeIdentifier(identifiers, definition.SegmentTypeId, definition.BiomeId);
            // Copy of the pending biomes plus this batch, used to catch duplicates and to resolve
            // segment biomes without touching PendingBiomes before commit.
            var producedBiomes = new Dictionary<string, RegisteredBiome>(PendingBiomes, StringComparer.Ordinal);
            var batchBiomes = new RegisteredBiome[BiomeDefinitions.Count];
            // Holds only this batch's biomes. Group owners and prefixes must come from here and
            // not from earlier batches.
            var producedBiomesById = new Dictionary<string, RegisteredBiome>(StringComparer.Ordinal);
            for (var index = 0; index < BiomeDefinitions.Count; index++)
            {
                var definition = BiomeDefinitions[index];
                if (producedBiomes.ContainsKey(definition.Id))
                    throw new InvalidOperationException($"Biome '{definition.Id}' is already registered.");
                var biome = RegisteredBiome.Create(definition);
                producedBiomes.Add(definition.Id, biome);
                producedBiomesById.Add(definition.Id, biome);
                batchBiomes[index] = biome;
            }
            // Working copy of the pending segment IDs. Add returns false for an ID that is already
            // pending or repeated in this batch.
            var producedIds = new HashSet<string>(Pending.Keys, StringComparer.Ordinal);
            var batch = new RegisteredSegment[SegmentDefinitions.Count];
            var batchGroups = new RegisteredBiomeGroup[GroupDefinitions.Count];
            // Counts the segments whose ports were frozen, so the catch block unfreezes exactly
            // those and no unfilled slots.
            var prepared = 0;
            try
            {
                for (var index = 0; index < SegmentDefinitions.Count; index++)
                {
                    var definition = SegmentDefinitions[index];
                    if (!producedIds.Add(definition.Id))
                        throw new InvalidOperationException($"Segment '{definition.Id}' is already registered.");
                    // A segment may use a biome from an earlier batch or from this one, but the
                    // biome must exist.
                    if (!producedBiomes.TryGetValue(definition.BiomeId, out var biome))
                        throw new InvalidOperationException(
                            $"Biome '{definition.BiomeId}' must be registered before segment '{definition.Id}'.");
                    var item = RegisteredSegment.Create(definition, biome);
                    item.FreezePorts();
                    batch[index] = item;
                    prepared++;
                }
                // Each group member biome must have exactly one segment in this batch, which gives
                // the single segment that stands for that biome in a group.
                var unique = UniqueGroupMemberSegments(batch, GroupDefinitions);
                for (var index = 0; index < GroupDefinitions.Count; index++)
                {
                    JalletixBiomeGroupContract contract = GroupDefinitions[index];
                    string runId = contract.Owner.BiomeId.Value;
                    // The owner is checked against this batch before lookup; a biome from an
                    // earlier batch fails here rather than in the dictionary lookup.
                    if (!producedBiomesById.ContainsKey(runId))
                        throw new InvalidOperationException(
                            $"Biome group owner '{runId}' does not belong to its registration batch.");
                    RegisteredSegment owner = unique[runId];
                    RegisteredSegment[] prefixes = new RegisteredSegment[contract.Prefixes.Count];
                    for (var prefix = 0; prefix < prefixes.Length; prefix++)
                    {
                        string biomeId = contract.Prefixes[prefix].BiomeId.Value;
                        if (!producedBiomesById.ContainsKey(biomeId))
                            throw new InvalidOperationException(
                                $"Biome group '{runId}' prefix '{biomeId}' does not belong to its registration batch.");
                        prefixes[prefix] = unique[biomeId];
                    }
                    batchGroups[index] = new RegisteredBiomeGroup(contract, owner, prefixes);
                }
                // Validation runs again just before commit, so a definition changed after its
                // object was created is rejected before anything reaches the pending dictionaries.
                foreach (var biome in batchBiomes) biome.Validate();
                foreach (var item in batch) item.ValidateTemplate();
                // Commit phase. Biomes, then segments, then groups are added; a throw here, such
                // as a repeated group owner, falls to the catch with part of the batch added.
                foreach (var biome in batchBiomes) PendingBiomes.Add(biome.Id, biome);
                foreach (var item in batch) Pending.Add(item.Id, item);
                foreach (var group in batchGroups) PendingGroups.Add(group.Owner.BiomeId, group);
                return new SegmentRegistrationBatch(batchBiomes, batch, batchGroups);
            }
            catch
            {
                // Removes a group only if the stored instance is this batch's, so a clash with an
                // equal key leaves the other group in place.
                foreach (var group in batchGroups)
                    if (group != null
                        && PendingGroups.TryGetValue(group.Owner.BiomeId, out var pending)
                        && ReferenceEquals(pending, group))
                        PendingGroups.Remove(group.Owner.BiomeId);

                // Removing by ID cannot take out an earlier batch's biome, because every ID here
                // was checked as absent from the pending biomes above.
                foreach (var biome in batchBiomes)
                    PendingBiomes.Remove(biome.Id);

                // Unfilled slots are null when a segment failed to build, hence the null check.
                foreach (var item in batch)
                    if (item != null) Pending.Remove(item.Id);
                // Only the first prepared slots were frozen, so indices past the failure are never
                // touched.
                for (var index = 0; index < prepared; index++) batch[index].UnfreezePorts();
                throw;
            }
        }

        /// <summary>
        /// All ownership checks run before any removal, so a batch with one foreign or already
        /// removed member leaves the registry unchanged. Removal is allowed after startup sealing
        /// but not after PublishFinal.
        /// </summary>
        internal static void UnregisterBatch(SegmentRegistrationBatch Batch)
        {
            if (Batch is null) throw new ArgumentNullException(nameof(Batch));
            if (Published is not null) throw new InvalidOperationException("The segment registry is sealed.");
            foreach (RegisteredBiome biome in Batch.Biomes)
                if (!PendingBiomes.TryGetValue(biome.Id, out RegisteredBiome pending) || !ReferenceEquals(pending, biome))
                    throw new InvalidOperationException($"Biome '{biome.Id}' is not owned by the registration batch.");
            foreach (RegisteredSegment item in Batch.Segments)
                if (!Pending.TryGetValue(item.Id, out RegisteredSegment pending) || !ReferenceEquals(pending, item))
                    throw new InvalidOperationException($"Segment '{item.Id}' is not owned by the registration batch.");
            foreach (RegisteredBiomeGroup group in Batch.Groups)
                if (!PendingGroups.TryGetValue(group.Owner.BiomeId, out RegisteredBiomeGroup pending)
                    || !ReferenceEquals(pending, group))
                    throw new InvalidOperationException(
                        $"Biome group '{group.Owner.BiomeId}' is not owned by the registration batch.");
            // Groups are removed first, then segments with their ports unfrozen, then biomes, the
            // reverse of the order RegisterBatch adds them.
            foreach (RegisteredBiomeGroup group in Batch.Groups) PendingGroups.Remove(group.Owner.BiomeId);
            foreach (RegisteredSegment item in Batch.Segments)
            {
                Pending.Remove(item.Id);
                item.UnfreezePorts();
            }
            foreach (RegisteredBiome biome in Batch.Biomes) PendingBiomes.Remove(biome.Id);
        }

        /// <summary>
        /// Re-runs the same checks RegisterBatch made before commit, and requires every member
        /// still to be the instance stored in the pending dictionaries. It changes no state.
        /// </summary>
        internal static void ValidateBatch(SegmentRegistrationBatch Batch)
        {
            if (Batch is null) throw new ArgumentNullException(nameof(Batch));
            foreach (RegisteredBiome biome in Batch.Biomes)
            {
                if (!PendingBiomes.TryGetValue(biome.Id, out RegisteredBiome pending) || !ReferenceEquals(pending, biome))
                    throw new InvalidOperationException($"Biome '{biome.Id}' is not owned by the registration batch.");
                biome.Validate();
            }
            foreach (RegisteredSegment item in Batch.Segments)
            {
                if (!Pending.TryGetValue(item.Id, out RegisteredSegment pending) || !ReferenceEquals(pending, item))
                    throw new InvalidOperationException($"Segment '{item.Id}' is not owned by the registration batch.");
                item.ValidateTemplate();
            }
            foreach (RegisteredBiomeGroup group in Batch.Groups)
            {
                if (!PendingGroups.TryGetValue(group.Owner.BiomeId, out RegisteredBiomeGroup pending)
                    || !ReferenceEquals(pending, group))
                    throw new InvalidOperationException(
                        $"Biome group '{group.Owner.BiomeId}' is not owned by the registration batch.");
                group.Validate();
            }
        }

        /// <summary>
        /// Example: groups with owner b1 and prefix b2 give members {b1, b2}; segments s1 in b1 and
        /// s2 in b2 give {b1: s1, b2: s2}. A second segment in b1, or no segment in b2, throws.
        /// </summary>
        private static Dictionary<string, RegisteredSegment> UniqueGroupMemberSegments(
            IReadOnlyList<RegisteredSegment> Segments, IReadOnlyList<JalletixBiomeGroupContract> Groups)
        {
            HashSet<string> members = new(StringComparer.Ordinal);
            foreach (JalletixBiomeGroupContract contract in Groups)
            {
                // A set, so a biome named as both owner and prefix, or in several groups, counts
                // once.
                members.Add(contract.Owner.BiomeId.Value);
                foreach (JalletixBiomeDefinition prefix in contract.Prefixes) members.Add(prefix.BiomeId.Value);
            }
            Dictionary<string, RegisteredSegment> unique = new(members.Count, StringComparer.Ordinal);
            foreach (RegisteredSegment item in Segments)
                if (members.Contains(item.BiomeId)
                    && !unique.TryAdd(item.BiomeId, item))
                    throw new InvalidOperationException(
                        $"Biome group member '{item.BiomeId}' owns more than one registered segment.");
            // Second pass, because a member with zero segments only shows up after every segment
            // has been seen.
            foreach (string member in members)
                if (!unique.ContainsKey(member))
                    throw new InvalidOperationException(
                        $"Biome group member '{member}' has no registered segment in its content bundle.");
            return unique;
        }

        /// <summary>
        /// Built fresh from the pending dictionaries on each call, so it reflects only committed
        /// batches.
        /// </summary>
        private static Dictionary<string, string> IdentifierOwners()
        {
            var identifiers = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (RegisteredBiome biome in PendingBiomes.Values) ClaimIdentifier(identifiers, biome.Id, biome.Id);
            foreach (RegisteredSegment item in Pending.Values) ClaimIdentifier(identifiers, item.Id, item.BiomeId);
            return identifiers;
        }

        /// <summary>
        /// Records Identifier as owned by BiomeId, unless another biome already owns it or a
        /// pending segment of another biome uses it as its type alias. Example: biome a:x already
        /// owns a:x, so a segment a:x of biome a:y throws, while a segment a:x of biome a:x returns
        /// without change.
        /// </summary>
        private static void ClaimIdentifier(Dictionary<string, string> Owners, string Identifier, string BiomeId)
        {
            if (Owners.TryGetValue(Identifier, out string owner))
            {
                if (!string.Equals(owner, BiomeId, StringComparison.Ordinal))
                    throw new InvalidOperationException(
                        $"Identifier '{Identifier}' belongs to both biome '{owner}' and biome '{BiomeId}'.");
                return;
            }
            // Aliases are read only from pending segments, so an alias in the current batch is
            // checked from the other side by ValidateTypeIdentifier.
            foreach (RegisteredSegment item in Pending.Values)
                if (string.Equals(item.SegmentTypeId, Identifier, StringComparison.Ordinal)
                    && !string.Equals(item.BiomeId, BiomeId, StringComparison.Ordinal))
                    throw new InvalidOperationException(
                        $"Exact identifier '{Identifier}' conflicts with a segment-type alias owned by biome "
                        + $"'{item.BiomeId}'.");
            Owners.Add(Identifier, BiomeId);
        }

        /// <summary>
        /// A type alias may repeat an identifier of its own biome or one no biome owns; it fails
        /// only when another biome owns that exact identifier.
        /// </summary>
        private static void ValidateTypeIdentifier(
            Dictionary<string, string> Owners, string Identifier, string BiomeId)
        {
            if (!Owners.TryGetValue(Identifier, out string owner) || string.Equals(owner, BiomeId, StringComparison.Ordinal)) return;
            throw new InvalidOperationException(
                $"Segment-type alias '{Identifier}' conflicts with an exact identifier owned by biome '{owner}'.");
        }

        /// <summary>
        /// Calling again leaves the first revision in place. The startup revision covers contents
        /// and the source authoring manifest but no file fingerprints.
        /// </summary>
        internal static void SealStartup()
        {
            if (StartupRevision is not null) return;
            StartupRevision = CreateManifestRevision(
                StartupProtocol, OrderedBiomes(), OrderedSegments(), OrderedGroups(), false, Array.Empty<byte[]>());
        }

        /// <summary>
        /// Computes the revision before setting any field, so a null fingerprint or a failure while
        /// writing leaves the registry unpublished and the call can be retried.
        /// </summary>
        internal static void PublishFinal(IReadOnlyList<byte[]> FileFingerprints)
        {
            if (FileFingerprints is null) throw new ArgumentNullException(nameof(FileFingerprints));
            if (Published is not null) throw new InvalidOperationException("The segment registry is already sealed.");
            if (StartupRevision is null) throw new InvalidOperationException("The startup segment registry is not sealed.");
            RegisteredBiome[] biomes = OrderedBiomes();
            RegisteredSegment[] ordered = OrderedSegments();
            RegisteredBiomeGroup[] groups = OrderedGroups();
            // External is true, so the authoring catalog manifest, each segment's external
            // fingerprint and the file fingerprints join the hashed contents.
            var revision = CreateManifestRevision(Protocol, biomes, ordered, groups, true, FileFingerprints);
            // The snapshot keeps segments and groups but not biomes, wrapped in read-only
            // collections over fresh sorted arrays.
            var snapshot = new SegmentRegistrySnapshot(
                new ReadOnlyCollection<RegisteredSegment>(ordered), new ReadOnlyCollection<RegisteredBiomeGroup>(groups));
            PublishedRevision = revision;
            Published = snapshot;
        }

        /// <summary>
        /// Throws until PublishFinal has run, even when the startup revision is already sealed.
        /// </summary>
        internal static SegmentRegistrySnapshot Snapshot() =>
            Published ?? throw new InvalidOperationException("The segment registry has not completed live compatibility sealing.");

        /// <summary>
        /// Dictionary enumeration order is not defined, so sorting by ordinal ID makes the manifest
        /// order repeatable for the same contents.
        /// </summary>
        private static RegisteredBiome[] OrderedBiomes()
        {
            var biomes = new RegisteredBiome[PendingBiomes.Count];
            PendingBiomes.Values.CopyTo(biomes, 0);
            Array.Sort(biomes, (Left, Right) => StringComparer.Ordinal.Compare(Left.Id, Right.Id));
            return biomes;
        }

        private static RegisteredSegment[] OrderedSegments()
        {
            var ordered = new RegisteredSegment[Pending.Count];
            Pending.Values.CopyTo(ordered, 0);
            Array.Sort(ordered, (Left, Right) => StringComparer.Ordinal.Compare(Left.Id, Right.Id));
            return ordered;
        }

        /// <summary>
        /// Sorted through OrderGroups so this and WriteGroupManifest use one ordering rule.
        /// </summary>
        private static RegisteredBiomeGroup[] OrderedGroups()
        {
            var groups = new RegisteredBiomeGroup[PendingGroups.Count];
            PendingGroups.Values.CopyTo(groups, 0);
            OrderGroups(groups);
            return groups;
        }

        /// <summary>
        /// Sorts in place by owner biome ID; owners are unique keys in PendingGroups, so ties do
        /// not arise for pending groups.
        /// </summary>
        private static void OrderGroups(RegisteredBiomeGroup[] Groups)
        {
            Array.Sort(Groups, (Left, Right) =>
                StringComparer.Ordinal.Compare(Left.Owner.BiomeId, Right.Owner.BiomeId));
        }

        /// <summary>
        /// Accepts 1 to 128 UTF-16 code units with no whitespace or control characters and only
        /// paired surrogates. Example: a string ending in a lone high surrogate fails, because the
        /// advanced index reaches the end.
        /// </summary>
        internal static void ValidateToken(string Value, string Parameter)
        {
            if (Value is null) throw new ArgumentNullException(Parameter);
            if (Value.Length == 0 || Value.Length > MaximumTokenLength)
                throw new ArgumentException($"The value must contain 1 to {MaximumTokenLength} characters.", Parameter);
            for (var index = 0; index < Value.Length; index++)
            {
                // The control check runs before the surrogate checks, and surrogates are neither
                // control nor whitespace, so they reach the pairing logic.
                if (char.IsControl(Value[index]) || char.IsWhiteSpace(Value[index]))
                    throw new ArgumentException("The value cannot contain whitespace or control characters.", Parameter);
                if (char.IsHighSurrogate(Value[index]))
                {
                    // Advancing the index here skips the low surrogate, so the next loop step
                    // starts on the following character.
                    if (++index >= Value.Length || !char.IsLowSurrogate(Value[index]))
                        throw new ArgumentException("The value contains malformed UTF-16.", Parameter);
                }
                else if (char.IsLowSurrogate(Value[index]))
                    throw new ArgumentException("The value contains malformed UTF-16.", Parameter);
            }
        }

        /// <summary>
        /// Delegates the format to SegmentId.TryParse; the parsed value is discarded and only
        /// success matters.
        /// </summary>
        private static void ValidateQualifiedId(string Id, string Parameter)
        {
            if (!SegmentId.TryParse(Id, out _))
                throw new ArgumentException("A stable ID must be a canonical lowercase qualified path.", Parameter);
        }

        private static void ValidateBiomeId(string Id, string Parameter)
        {
            if (!BiomeId.TryParse(Id, out _))
                throw new ArgumentException("A biome ID must be a canonical lowercase qualified ID.", Parameter);
        }

        /// <summary>
        /// Only the definition is checked here; duplicates and clashes with other IDs are handled
        /// later in RegisterBatch.
        /// </summary>
        private static void ValidateBiomeDefinition(CustomBiomeDefinition Definition)
        {
            if (Definition is null) throw new ArgumentNullException(nameof(Definition));
            ValidateBiomeId(Definition.Id, nameof(Definition.Id));
            RejectReservedLayoutIdentity(Definition.Id, nameof(Definition.Id));
            ValidateToken(Definition.Revision, nameof(Definition.Revision));
            // Rejects a definition whose DayNightProfile tests false through its implicit
            // conversion, which the message treats as a destroyed profile.
            if (!Definition.DayNightProfile)
                throw new ArgumentException("The custom biome day/night profile was destroyed.", nameof(Definition));
        }

        /// <summary>
        /// Checks the segment ID, type alias and biome ID for format and reserved names, the
        /// revision token, and that the template, runtime and any supplied authoring anchors still
        /// test true.
        /// </summary>
        private static void ValidateSegmentDefinition(CustomSegmentDefinition Definition)
        {
            if (Definition is null) throw new ArgumentNullException(nameof(Definition));
            ValidateQualifiedId(Definition.Id, nameof(Definition.Id));
            // A well-formed ID that SegmentId marks as native is refused, so custom segments
            // cannot take a built-in segment's ID.
            if (SegmentId.IsNative(new SegmentId(Definition.Id)))
                throw new ArgumentException(
                    $"Segment ID '{Definition.Id}' is reserved for a native PEAK segment.", nameof(Definition.Id));
            RejectReservedLayoutIdentity(Definition.Id, nameof(Definition.Id));
            ValidateQualifiedId(Definition.SegmentTypeId, nameof(Definition.SegmentTypeId));
            RejectReservedLayoutIdentity(Definition.SegmentTypeId, nameof(Definition.SegmentTypeId));
            ValidateBiomeId(Definition.BiomeId, nameof(Definition.BiomeId));
            RejectReservedLayoutIdentity(Definition.BiomeId, nameof(Definition.BiomeId));
            ValidateToken(Definition.Revision, nameof(Definition.Revision));
            if (!Definition.Template)
                throw new ArgumentException("The custom segment template was destroyed.", nameof(Definition));
            if (!Definition.Runtime)
                throw new ArgumentException("The custom segment runtime was destroyed.", nameof(Definition));
            // Anchors are optional. Only a reference that is present must also pass the bool test.
            if (Definition.AuthoringAnchors is not null && !Definition.AuthoringAnchors)
                throw new ArgumentException("The custom segment authoring anchors were destroyed.", nameof(Definition));
        }

        /// <summary>
        /// Applied to biome IDs, segment IDs and type aliases, so none of them can take one of the
        /// three structural identities LayoutContract reserves.
        /// </summary>
        private static void RejectReservedLayoutIdentity(string Value, string Parameter)
        {
            if (LayoutContract.IsPeakToken(Value))
                throw new ArgumentException("Peak's structural identity is reserved.", Parameter);
            if (LayoutContract.IsCalderaToken(Value))
                throw new ArgumentException("Caldera's internal composite identity is reserved.", Parameter);
            if (LayoutContract.IsGloomToken(Value))
                throw new ArgumentException("Gloom's internal composite identity is reserved.", Parameter);
        }

        /// <summary>
        /// Copies into a new array before sorting, so the caller's list keeps its order while the
        /// output depends only on the set of groups.
        /// </summary>
        internal static void WriteGroupManifest(BinaryWriter Writer, IReadOnlyList<RegisteredBiomeGroup> Groups)
        {
            var ordered = new RegisteredBiomeGroup[Groups.Count];
            for (var index = 0; index < ordered.Length; index++) ordered[index] = Groups[index];
            OrderGroups(ordered);
            Writer.Write(ordered.Length);
            foreach (RegisteredBiomeGroup group in ordered) group.WriteManifest(Writer);
        }

        /// <summary>
        /// Serializes the inputs into one stream that ManifestEncoding turns into a revision
        /// string. The order of writes is part of the format, so reordering any field changes every
        /// revision.
        /// </summary>
        private static string CreateManifestRevision(
            string Protocol,
            RegisteredBiome[] Biomes,
            RegisteredSegment[] Items,
            RegisteredBiomeGroup[] Groups,
            bool External,
            IReadOnlyList<byte[]> FileFingerprints)
        {
            return ManifestEncoding.CreateRevision(Writer =>
            {
                Writer.Write(Protocol);
                // Every list is written with its count first, so entries from one list cannot be
                // read as the start of the next.
                Writer.Write(Biomes.Length);
                foreach (RegisteredBiome biome in Biomes) biome.WriteManifest(Writer);
                Writer.Write(Items.Length);
                foreach (RegisteredSegment item in Items) item.WriteManifest(Writer);
                Writer.Write(Groups.Length);
                foreach (RegisteredBiomeGroup group in Groups) group.WriteManifest(Writer);
                // External marks the final revision; the startup revision writes only the source
                // authoring manifest in this position.
                if (External)
                {
                    BiomeAuthoringCatalog.WriteManifest(Writer);
                    // The segment count is written again because this second pass over the same
                    // segments writes different data.
                    Writer.Write(Items.Length);
                    foreach (RegisteredSegment item in Items)
                        item.FinalForce.WriteExternalFingerprint(Writer);
                    Writer.Write(FileFingerprints.Count);
                    foreach (byte[] fingerprint in FileFingerprints)
                    {
                        // Checked while writing, so a null entry aborts the revision before
                        // PublishFinal changes any state.
                        if (fingerprint is null)
                            throw new ArgumentException("A file fingerprint is missing.", nameof(FileFingerprints));
                        // BinaryWriter writes a byte array with no prefix, so the length is
                        // written first. Without it the fingerprints [ab][c] and [a][bc] would
                        // give the same bytes.
                        Writer.Write(fingerprint.Length);
                        Writer.Write(fingerprint);
                    }
                }
                else BiomeAuthoringCatalog.WriteSourceManifest(Writer);
            });
        }
    }

    /// <summary>
    /// Keeps the definition it was built from together with copies of its values taken at creation,
    /// so later changes to the definition can be detected.
    /// </summary>
    internal sealed class RegisteredBiome
    {
        private readonly CustomBiomeDefinition Definition;

        /// <summary>
        /// Values are read once here; Validate later compares the definition against these copies.
        /// </summary>
        private RegisteredBiome(CustomBiomeDefinition Definition)
        {
            this.Definition = Definition;
            Id = Definition.Id;
            Revision = Definition.Revision;
            DayNightProfile = Definition.DayNightProfile;
            Behavior = Definition.Behavior;
        }

        internal string Id { get; }
        internal string Revision { get; }
        internal DayNightProfile DayNightProfile { get; }
        internal JalletixBiomeBehavior Behavior { get; }

        internal static RegisteredBiome Create(CustomBiomeDefinition Definition) => new(Definition);

        /// <summary>
        /// Throws if the definition's profile now tests false or if any captured value differs from
        /// the definition's current one. Profile and behavior are compared with the != operator of
        /// their types.
        /// </summary>
        internal void Validate()
        {
            if (!Definition.DayNightProfile || Definition.DayNightProfile != DayNightProfile
                || Definition.Id != Id || Definition.Revision != Revision
                || Definition.Behavior != Behavior)
                throw new InvalidOperationException(
                    $"Registered biome '{Id}' changed before the registry was sealed.");
        }

        /// <summary>
        /// Only ID, revision and behavior enter the manifest, with behavior narrowed to one byte;
        /// the day/night profile is not written.
        /// </summary>
        internal void WriteManifest(BinaryWriter Writer)
        {
            Writer.Write(Id);
            Writer.Write(Revision);
            Writer.Write((byte)Behavior);
        }
    }
}
