/*
 * Keeps named layout definitions and layout modifications for the whole process, then freezes them
 * into one immutable state. Register calls are accepted only before Seal. Seal sorts both sets by
 * ID, checks that each modification targets a known layout or the default one, and hashes a binary
 * manifest of everything into ManifestRevision. After sealing, readers go through State, which
 * throws if Seal has not run. ResolveEffectiveOrder picks either a named layout's tokens or the
 * default resolver's sequence, then applies the insert and remove edits of every modification
 * aimed at that layout.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace JALLETIX.Library;

internal static class LayoutRegistry
{
    /// <summary>
    /// Written first into the manifest, so it is part of every revision hash; changing it changes
    /// all revisions.
    /// </summary>
    internal const string Protocol = "af.jalletix.library/layout-registry/v3";
    /// <summary>
    /// Guards the pending dictionaries and the one-time switch from pending to sealed.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Dictionary<string, LayoutDefinition> PendingLayouts = new(StringComparer.Ordinal);
    /// <summary>
    /// Case-insensitive, so display names differing only in case conflict, while layout and
    /// modification IDs compare ordinally.
    /// </summary>
    private static readonly Dictionary<string, LayoutDefinition> PendingDisplayNames = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, LayoutModification> PendingModifications = new(StringComparer.Ordinal);
    /// <summary>
    /// Set once inside the lock; volatile because State reads it without taking the lock.
    /// </summary>
    private static volatile RegisteredState? Registered;

    internal static string ManifestRevision => State.ManifestRevision;

    internal static void Register(LayoutDefinition definition)
    {
        if (definition is null) { throw new ArgumentNullException(nameof(definition)); }
        lock (Gate)
        {
            if (Registered is not null) { throw new InvalidOperationException("The layout registry is sealed."); }
            // All checks run before either Add, so a rejected definition leaves both dictionaries
            // unchanged.
            if (PendingLayouts.ContainsKey(definition.Id.Value)) { throw new InvalidOperationException($"Layout '{definition.Id}' is already registered."); }
            if (PendingDisplayNames.TryGetValue(definition.DisplayName, out LayoutDefinition? existing)) { throw new InvalidOperationException($"Layout display name '{definition.DisplayName}' is already owned by layout '{existing.Id}'."); }
            PendingLayouts.Add(definition.Id.Value, definition);
            PendingDisplayNames.Add(definition.DisplayName, definition);
        }
    }

    internal static void Register(LayoutModification modification)
    {
        if (modification is null) { throw new ArgumentNullException(nameof(modification)); }
        lock (Gate)
        {
            if (Registered is not null) { throw new InvalidOperationException("The layout registry is sealed."); }
            if (PendingModifications.ContainsKey(modification.Id)) { throw new InvalidOperationException("Layout modification '" + modification.Id + "' is already registered."); }
            PendingModifications.Add(modification.Id, modification);
        }
    }

    internal static void Seal()
    {
        lock (Gate)
        {
            // A second Seal is a no-op; the first sealed state is kept.
            if (Registered is not null) { return; }
            LayoutDefinition[] layouts = new LayoutDefinition[PendingLayouts.Count];
            PendingLayouts.Values.CopyTo(layouts, 0);
            // Sorting makes snapshot order and manifest bytes independent of registration order,
            // so the same set of registrations yields the same revision.
            Array.Sort(layouts, (Left, Right) => Left.Id.CompareTo(Right.Id));
            LayoutModification[] modifications = new LayoutModification[PendingModifications.Count];
            PendingModifications.Values.CopyTo(modifications, 0);
            Array.Sort(modifications, (Left, Right) => StringComparer.Ordinal.Compare(Left.Id, Right.Id));
            Dictionary<LayoutId, LayoutDefinition> layoutsById = new(layouts.Length);
            foreach (LayoutDefinition layout in layouts) { layoutsById.Add(layout.Id, layout); }
            foreach (LayoutModification modification in modifications)
            {
                // A default target is allowed and stands for the default layout; any other target
                // must be a registered layout ID.
                if (!modification.TargetLayoutId.IsDefault && !layoutsById.ContainsKey(modification.TargetLayoutId)) { throw new InvalidOperationException($"Layout modification '{modification.Id}' targets unknown layout '{modification.TargetLayoutId}'."); }
            }
            ReadOnlyCollection<LayoutDefinition> LayoutSnapshot = new(layouts);
            ReadOnlyCollection<LayoutModification> ModificationSnapshot = new(modifications);
            Registered = new RegisteredState(LayoutSnapshot, ModificationSnapshot, layoutsById, ManifestEncoding.CreateRevision(Writer => WriteManifest(Writer, LayoutSnapshot, ModificationSnapshot)));
        }
    }

    internal static IReadOnlyList<LayoutDefinition> Snapshot()
    {
        return State.Layouts;
    }

    internal static bool HasDefaultModification()
    {
        foreach (LayoutModification modification in State.Modifications) { if (modification.TargetLayoutId.IsDefault) { return true; } }
        return false;
    }

    internal static bool TryGet(LayoutId id, out LayoutDefinition? definition)
    {
        // Invalid and default IDs are never stored, so they are rejected before the lookup.
        if (!id.IsValid || id.IsDefault) { definition = null; return false; }
        return State.LayoutsById.TryGetValue(id, out definition);
    }

    internal static BiomeMetadataLayoutSolver.Sequence ResolveEffectiveOrder(
        LayoutSegmentCatalog Catalog, string? selection, Func<BiomeMetadataLayoutSolver.Sequence> defaultResolver, bool applyDefaultModifications = true)
    {
        if (Catalog is null) { throw new ArgumentNullException(nameof(Catalog)); }
        if (defaultResolver is null) { throw new ArgumentNullException(nameof(defaultResolver)); }
        RegisteredState state = State;
        if (TrySelect(state, selection, out LayoutDefinition? selected))
        {
            // A named layout ID must not also parse as a segment token, otherwise the same text
            // would name two things.
            ValidateLayoutId(Catalog, selected!.Id);
            string description = $"Named layout '{selected.Id}'";
            BiomeMetadataLayoutSolver.Sequence layout = BiomeMetadataLayoutSolver.CreateStrictSequence(
                Catalog, selected.SegmentTokens, description);
            return ApplyModifications(state, Catalog, selected.Id, layout, description);
        }
        // With applyDefaultModifications false, the default sequence is returned without edits.
        if (!applyDefaultModifications) { return defaultResolver(); }
        return ApplyModifications(state, Catalog, LayoutId.Default, defaultResolver(), "Default layout");
    }

    private static RegisteredState State => Registered ?? throw new InvalidOperationException("The layout registry has not been sealed.");

    private static void ValidateLayoutId(LayoutSegmentCatalog Catalog, LayoutId Id)
    {
        // A successful token parse means a conflict, so success throws and failure returns.
        if (!BiomeMetadataLayoutSolver.TryParseToken(Catalog, Id.Value, $"Named layout ID '{Id}'", out _)) { return; }
        throw new InvalidOperationException($"Named layout ID '{Id}' conflicts with a segment token in the live catalog.");
    }

    private static bool TrySelect(RegisteredState state, string? selection, out LayoutDefinition? definition)
    {
        // The selection is trimmed; null, unparsable, default or unknown IDs make the caller fall
        // back to the default path without an error.
        if (selection is not null && LayoutId.TryParse(selection.Trim(), out LayoutId id) && !id.IsDefault &&
            state.LayoutsById.TryGetValue(id, out definition)) { return true; }
        definition = null;
        return false;
    }

    private static BiomeMetadataLayoutSolver.Sequence ApplyModifications(
        RegisteredState state, LayoutSegmentCatalog Catalog, LayoutId target, BiomeMetadataLayoutSolver.Sequence baseLayout, string description)
    {
        int index = 0;
        // Finds the first modification for this target; if there is none, the base sequence object
        // is returned as is.
        while (index < state.Modifications.Count && state.Modifications[index].TargetLayoutId != target) { index += 1; }
        if (index == state.Modifications.Count) { return baseLayout; }

        IReadOnlyList<BiomeMetadataLayoutSolver.Token> originalTokens = baseLayout.Tokens;
        // One insertion slot per gap: slot i goes before original token i and the extra last slot
        // goes after the final token.
        List<BiomeMetadataLayoutSolver.Token>?[] insertions = new List<BiomeMetadataLayoutSolver.Token>?[originalTokens.Count + 1];
        bool[] remove = new bool[originalTokens.Count];
        while (index < state.Modifications.Count)
        {
            LayoutModification modification = state.Modifications[index];
            if (modification.TargetLayoutId == target)
            {
                for (int editIndex = 0; editIndex < modification.Edits.Count; editIndex++)
                {
                    LayoutEdit edit = modification.Edits[editIndex];
                    // Anchors are always resolved against the unmodified tokens, so one edit never
                    // shifts the position another edit refers to.
                    int anchorIndex = ResolveAnchor(Catalog, originalTokens, modification, edit, editIndex);
                    if (edit.Operation == LayoutEditOperation.Remove) { remove[anchorIndex] = true; continue; }
                    // Any operation other than Remove and InsertBefore inserts after the anchor.
                    int insertionIndex = edit.Operation == LayoutEditOperation.InsertBefore ? anchorIndex : anchorIndex + 1;
                    // Several edits hitting the same slot append in modification ID order, then in
                    // edit order.
                    List<BiomeMetadataLayoutSolver.Token> tokens = insertions[insertionIndex] ??= new List<BiomeMetadataLayoutSolver.Token>(edit.SegmentTokens.Count);
                    for (int tokenIndex = 0; tokenIndex < edit.SegmentTokens.Count; tokenIndex++)
                    {
                        string source = $"Layout modification '{modification.Id}' edit {editIndex} insertion {tokenIndex}";
                        tokens.Add(BiomeMetadataLayoutSolver.CreateStrictToken(Catalog, edit.SegmentTokens[tokenIndex], source));
                    }
                }
            }
            index += 1;
        }

        List<BiomeMetadataLayoutSolver.Token> resolved = new(originalTokens.Count);
        // Example: base A,B,C with Y inserted before A, B removed and X inserted after B gives
        // slot 0 = Y, slot 2 = X and B flagged, so the result is Y,A,X,C.
        for (int position = 0; position <= originalTokens.Count; position++)
        {
            List<BiomeMetadataLayoutSolver.Token>? inserted = insertions[position];
            if (inserted is not null) { resolved.AddRange(inserted); }
            if (position < originalTokens.Count && !remove[position]) { resolved.Add(originalTokens[position]); }
        }
        return new BiomeMetadataLayoutSolver.Sequence(resolved, description + " after registered modifications");
    }

    private static int ResolveAnchor(
        LayoutSegmentCatalog Catalog, IReadOnlyList<BiomeMetadataLayoutSolver.Token> baseLayout,
        LayoutModification modification, LayoutEdit edit, int editIndex)
    {
        BiomeMetadataLayoutSolver.Token anchor = BiomeMetadataLayoutSolver.CreateStrictToken(
            Catalog, edit.Anchor, $"Layout modification '{modification.Id}' edit {editIndex} anchor");
        int matches = 0;
        for (int index = 0; index < baseLayout.Count; index++)
        {
            if (!baseLayout[index].MatchesAnchor(anchor)) { continue; }
            // Occurrence is zero-based: 0 picks the first matching token and 1 the second.
            if (matches == edit.Occurrence) { return index; }
            matches += 1;
        }
        // matches here counts every matching token in the base layout, which tells the author how
        // many occurrences exist.
        throw new InvalidOperationException($"Layout modification '{modification.Id}' edit {editIndex} anchor " +
            $"'{edit.Anchor}' occurrence {edit.Occurrence} was not found in unmodified layout '{modification.TargetLayoutId}'. " +
            $"Found {matches} matching ordinary segment occurrence(s).");
    }

    /// <summary>
    /// Field order and counts are fixed; BinaryWriter writes each string length-prefixed, so any
    /// change to this order changes every revision.
    /// </summary>
    private static void WriteManifest(BinaryWriter writer, IReadOnlyList<LayoutDefinition> layouts, IReadOnlyList<LayoutModification> modifications)
    {
        writer.Write(Protocol);
        writer.Write(layouts.Count);
        foreach (LayoutDefinition layout in layouts)
        {
            writer.Write(layout.Id.Value); writer.Write(layout.DisplayName); writer.Write(layout.ContentRevision); writer.Write(layout.SegmentTokens.Count);
            foreach (string token in layout.SegmentTokens) { writer.Write(token); }
        }
        writer.Write(modifications.Count);
        foreach (LayoutModification modification in modifications)
        {
            writer.Write(modification.Id); writer.Write(modification.ContentRevision); writer.Write(modification.TargetLayoutId.Value); writer.Write(modification.Edits.Count);
            foreach (LayoutEdit edit in modification.Edits)
            {
                // The edit operation is written as a single byte.
                writer.Write((byte)edit.Operation); writer.Write(edit.Anchor); writer.Write(edit.Occurrence); writer.Write(edit.SegmentTokens.Count);
                foreach (string token in edit.SegmentTokens) { writer.Write(token); }
            }
        }
    }

    /// <summary>
    /// Holds the sealed snapshot; its members are set only by the constructor.
    /// </summary>
    private sealed class RegisteredState
    {
        internal RegisteredState(IReadOnlyList<LayoutDefinition> Layouts, IReadOnlyList<LayoutModification> Modifications,
            IReadOnlyDictionary<LayoutId, LayoutDefinition> LayoutsById, string ManifestRevision)
        {
            this.Layouts = Layouts;
            this.Modifications = Modifications;
            this.LayoutsById = LayoutsById;
            this.ManifestRevision = ManifestRevision;
        }

        internal IReadOnlyList<LayoutDefinition> Layouts { get; }
        internal IReadOnlyList<LayoutModification> Modifications { get; }
        internal IReadOnlyDictionary<LayoutId, LayoutDefinition> LayoutsById { get; }
        internal string ManifestRevision { get; }
    }
}
