/*
 * Builds and compares quicksave layout identity strings, which are sequences of length-prefixed
 * text fields holding revisions, the selected layout, the seed, layout-mode settings, terminal and
 * environment flags, and a serialized biome snapshot. Two entry points gather the inputs.
 * RuntimeLayoutIdentity reads them from a resolved run configuration, and Matches reads them,
 * through CreateLocalLayoutIdentity, from the captured selection plus the current FileManager
 * settings. Both paths end in LayoutIdentity, which first blanks settings that have no effect in
 * the resolved map mode. TryUpgradeSpatialIdentity rewrites a saved identity of the current
 * revision by re-serializing its final field, the biome section.
 */
using System;
using System.Globalization;
using System.Text;

namespace JALLETIX.Library
{
    /// <summary>
    /// Binds a quicksave to the captured layout choice and every setting that
    /// changes map construction, native map geometry, or the scene plan.
    /// </summary>
    internal static class QuicksaveLayoutIdentity
    {
        /// <summary>
        /// Written as the first field of every identity. TryUpgradeSpatialIdentity accepts only
        /// saved identities whose first field is exactly this text, and any change to the fields
        /// LayoutIdentity writes makes older identities stop matching.
        /// </summary>
        private const string LayoutIdentityRevision = "25";
        /// <summary>
        /// Spawn chance written into every biome entry when the resolved mode is not generative, so
        /// differing chance settings produce the same identity there.
        /// </summary>
        private const int CanonicalInactiveSpawnChance = 100;

        /// <summary>
        /// Re-encodes a saved identity: the revision and every middle field are kept as read, and
        /// the last field is replaced by the serialized form of the biome snapshot parsed from it.
        /// Returns false with Current empty when the revision differs, a field cannot be read, no
        /// field follows the revision, or the last field does not parse.
        /// </summary>
        internal static bool TryUpgradeSpatialIdentity(
            string Saved,
            out string Current)
        {
            // Set before any early return, so callers see an empty string on every failure path.
            Current = string.Empty;
            int index = 0;
            // Reading advances index past the revision field; any revision other than the current
            // one is rejected without inspecting the rest.
            if (!LengthPrefixedText.TryRead(
                    Saved,
                    ref index,
                    out string revision,
                    int.MaxValue)
                || revision != LayoutIdentityRevision)
            {
                return false;
            }

            // The rebuilt identity starts with the same revision, so the result keeps the layout
            // that LayoutIdentity writes.
            StringBuilder builder = new StringBuilder();
            LengthPrefixedText.Append(builder, revision);
            // Holds the most recently read field; each new field flushes the previous one into
            // builder, so after the loop the final field is still held back. For fields 25, A, B,
            // C the builder receives 25, A, B and biomeSection ends as C.
            string biomeSection = null;
            while (index < Saved.Length)
            {
                bool read = LengthPrefixedText.TryRead(
                    Saved,
                    ref index,
                    out string field,
                    int.MaxValue);
                if (!read)
                {
                    return false;
                }

                if (biomeSection != null)
                {
                    LengthPrefixedText.Append(builder, biomeSection);
                }

                biomeSection = field;
            }

            // The held-back field is treated as the biome section because LayoutIdentity appends
            // BiomeConfigs.Serialized last. A saved string holding only the revision leaves
            // biomeSection null and fails here.
            BiomeLayoutConfigSnapshot snapshot = default;
            bool parsed = biomeSection != null
                && CustomBiomeConfigRegistry.TryParseSnapshot(
                    biomeSection,
                    out snapshot);
            if (!parsed)
            {
                return false;
            }

            // Only the final field is replaced; the earlier fields are copied verbatim.
            LengthPrefixedText.Append(builder, snapshot.Serialized);
            Current = builder.ToString();
            return true;
        }

        /// <summary>
        /// Builds the identity from a resolved run configuration and throws ArgumentNullException
        /// for a null configuration instead of producing a partial identity.
        /// </summary>
        internal static string RuntimeLayoutIdentity(ResolvedRunConfiguration Configuration)
        {
            if (Configuration == null)
            {
                throw new ArgumentNullException(nameof(Configuration));
            }

            // Called before LayoutIdentity reads SegmentRegistry.StartupManifestRevision; the
            // local path makes the same call in the same place.
            SegmentRegistry.SealStartup();
            // Arguments are positional and many share the bool type, so their order must follow
            // LayoutIdentity's parameter list exactly; a swap would compile and silently move a
            // flag into another field. Environment.RemoveOldZones feeds RemoveOldZones, while
            // Layout.RemoveOld feeds the infinite-mode RemoveOld.
            return LayoutIdentity(
                Configuration.Layout.SelectedLayoutId,
                Configuration.Layout.IsLibraryBase,
                Configuration.Layout.Seed,
                Configuration.Layout.ReplaceGenerated,
                Configuration.Layout.Order,
                Configuration.Layout.OrderEnabled,
                Configuration.Layout.Generative,
                Configuration.Layout.Infinite,
                Configuration.Layout.Repeatable,
                Configuration.Layout.Chances,
                Configuration.Layout.Scale,
                Configuration.Layout.BeginIndex,
                Configuration.Layout.RemoveOld,
                Configuration.Terminal.Winnable,
                Configuration.Terminal.PeakAtEnd,
                Configuration.Environment.WaterFollowsBeach,
                Configuration.Environment.VoidWaterFollowsNadir,
                Configuration.Environment.RelocatePlane,
                Configuration.Environment.RelocateStart,
                Configuration.LazyGeneration,
                Configuration.Environment.Fogless,
                Configuration.Environment.NoWater,
                Configuration.Environment.NoVoidWater,
                Configuration.Environment.NoPlane,
                Configuration.Environment.RemoveOldZones,
                Configuration.Terminal.GemlessNadir,
                Configuration.Terminal.ValidNadir,
                Configuration.Environment.NoRisingGhosts,
                Configuration.Environment.NoSleepFog,
                Configuration.Environment.NoSkyProps,
                Configuration.Biomes);
        }

        /// <summary>
        /// Builds the identity from the captured selection, the given seed and biome snapshot, and
        /// the current FileManager settings. Returns null when the captured order or either
        /// configured infinite-map list fails LayoutChoiceEncoding.IsValid.
        /// </summary>
        private static string CreateLocalLayoutIdentity(
            CapturedLayoutSelection Selection,
            int MapSeed,
            BiomeLayoutConfigSnapshot Biomes)
        {
            // Read once into locals so the same values are both validated and encoded.
            string configuredRepeatable = FileManager.InfiniteMapRepeatable.Value;
            string configuredChances = FileManager.InfiniteMapChances.Value;
            if (!LayoutChoiceEncoding.IsValid(Selection.RawOrder)
                || !LayoutChoiceEncoding.IsValid(configuredRepeatable)
                || !LayoutChoiceEncoding.IsValid(configuredChances))
            {
                // A null result never equals a non-null saved identity under the ordinal
                // comparison in Matches.
                return null;
            }

            SegmentRegistry.SealStartup();
            // Here FileManager.InfiniteMapRemoveOld feeds RemoveOld and FileManager.RemoveOld
            // feeds RemoveOldZones. This pairing must stay aligned with RuntimeLayoutIdentity so
            // both paths encode each setting into the same field.
            return LayoutIdentity(
                Selection.Id,
                Selection.IsLibraryBase,
                MapSeed,
                FileManager.ReplaceGenerated.Value,
                Selection.RawOrder,
                Selection.DoOrder,
                FileManager.GenerativeMap.Value,
                FileManager.InfiniteMap.Value,
                configuredRepeatable,
                configuredChances,
                FileManager.InfiniteMapScale.Value,
                FileManager.InfiniteMapBeginIndex.Value,
                FileManager.InfiniteMapRemoveOld.Value,
                FileManager.Winnable.Value,
                FileManager.PeakAtEnd.Value,
                FileManager.WaterFollowsBeach.Value,
                FileManager.VoidWaterFollowsNadir.Value,
                FileManager.RelocatePlane.Value,
                FileManager.RelocateStart.Value,
                FileManager.LazyGeneration.Value,
                FileManager.Fogless.Value,
                FileManager.NoWater.Value,
                FileManager.NoVoidWater.Value,
                FileManager.NoPlane.Value,
                FileManager.RemoveOld.Value,
                FileManager.GemlessNadir.Value,
                FileManager.ValidNadir.Value,
                FileManager.NoRisingGhosts.Value,
                FileManager.NoSleepFog.Value,
                FileManager.NoSkyProps.Value,
                Biomes);
        }

        /// <summary>
        /// Resolves the map mode for the current settings. Ordering counts as enabled for any
        /// non-default layout; for the default layout it comes from OrderEnabledOverride when one
        /// is given, and otherwise from TerminalLayoutSelection.IsOrderEnabled applied to the
        /// DoOrder setting. The generative and infinite flags are always read from FileManager.
        /// </summary>
        internal static MapLayoutMode LocalMode(LayoutId SelectedLayout, bool? OrderEnabledOverride = null)
        {
            bool layout = SelectedLayout.IsDefault
                ? (OrderEnabledOverride ?? TerminalLayoutSelection.IsOrderEnabled(
                    FileManager.DoOrder.Value))
                : true;
            bool order = layout;
            return MapLayoutModeResolver.Resolve(
                SelectedLayout,
                order,
                FileManager.GenerativeMap.Value,
                FileManager.InfiniteMap.Value);
        }

        /// <summary>
        /// Appends every field as length-prefixed text in a fixed order: identity revision, the two
        /// registry manifest revisions, layout id, library-base flag, seed, then the layout-mode,
        /// terminal and environment settings, with the biome snapshot last. Bools are written as
        /// "1" or "0" and integers with the invariant culture, so the text does not vary by locale.
        /// </summary>
        private static string LayoutIdentity(
            LayoutId SelectedLayoutId,
            bool IsLibraryBase,
            int Seed,
            bool ReplaceGenerated,
            string LayoutOrder,
            bool DoOrder,
            bool GenerativeMap,
            bool InfiniteMap,
            string Repeatable,
            string Chances,
            int Scale,
            int BeginIndex,
            bool RemoveOld,
            bool Winnable,
            bool PeakAtEnd,
            bool WaterFollowsBeach,
            bool VoidWaterFollowsNadir,
            bool RelocatePlane,
            bool RelocateStart,
            bool LazyGeneration,
            bool Fogless,
            bool NoWater,
            bool NoVoidWater,
            bool NoPlane,
            bool RemoveOldZones,
            bool GemlessNadir,
            bool ValidNadir,
            bool NoRisingGhosts,
            bool NoSleepFog,
            bool NoSkyProps,
            BiomeLayoutConfigSnapshot BiomeConfigs)
        {
            // Canonicalizes settings that have no effect in the resolved mode. The parameters are
            // then overwritten with these canonical values, so the appends below encode them
            // instead of the raw inputs.
            EffectiveLayoutIdentityConfiguration features =
                new EffectiveLayoutIdentityConfiguration(
                    SelectedLayoutId,
                    LayoutOrder,
                    DoOrder,
                    GenerativeMap,
                    InfiniteMap,
                    Repeatable,
                    Chances,
                    Scale,
                    BeginIndex,
                    RemoveOld,
                    WaterFollowsBeach,
                    VoidWaterFollowsNadir,
                    RelocatePlane,
                    NoWater,
                    NoVoidWater,
                    NoPlane,
                    BiomeConfigs);
            LayoutOrder = features.LayoutOrder;
            DoOrder = features.DoOrder;
            GenerativeMap = features.GenerativeMap;
            InfiniteMap = features.InfiniteMap;
            Repeatable = features.Repeatable;
            Chances = features.Chances;
            Scale = features.Scale;
            BeginIndex = features.BeginIndex;
            RemoveOld = features.RemoveOld;
            WaterFollowsBeach = features.WaterFollowsBeach;
            VoidWaterFollowsNadir = features.VoidWaterFollowsNadir;
            RelocatePlane = features.RelocatePlane;
            BiomeConfigs = features.BiomeConfigs;
            StringBuilder builder = new StringBuilder();
            // The field order is the save format. TryUpgradeSpatialIdentity relies on the biome
            // section being the final field, and inserting or reordering fields changes every
            // identity.
            LengthPrefixedText.Append(builder, LayoutIdentityRevision);
            LengthPrefixedText.Append(builder, SegmentRegistry.StartupManifestRevision);
            LengthPrefixedText.Append(builder, LayoutRegistry.ManifestRevision);
            LengthPrefixedText.Append(builder, SelectedLayoutId.Value);
            LengthPrefixedText.Append(builder, IsLibraryBase ? "1" : "0");
            LengthPrefixedText.Append(builder, Seed.ToString(CultureInfo.InvariantCulture));
            LengthPrefixedText.Append(builder, ReplaceGenerated ? "1" : "0");
            LengthPrefixedText.Append(builder, LayoutOrder);
            LengthPrefixedText.Append(builder, DoOrder ? "1" : "0");
            LengthPrefixedText.Append(builder, GenerativeMap ? "1" : "0");
            LengthPrefixedText.Append(builder, InfiniteMap ? "1" : "0");
            LengthPrefixedText.Append(builder, Repeatable);
            LengthPrefixedText.Append(builder, Chances);
            LengthPrefixedText.Append(builder, Scale.ToString(CultureInfo.InvariantCulture));
            LengthPrefixedText.Append(builder, BeginIndex.ToString(CultureInfo.InvariantCulture));
            LengthPrefixedText.Append(builder, RemoveOld ? "1" : "0");
            LengthPrefixedText.Append(builder, Winnable ? "1" : "0");
            LengthPrefixedText.Append(builder, PeakAtEnd ? "1" : "0");
            LengthPrefixedText.Append(builder, WaterFollowsBeach ? "1" : "0");
            LengthPrefixedText.Append(builder, VoidWaterFollowsNadir ? "1" : "0");
            LengthPrefixedText.Append(builder, RelocatePlane ? "1" : "0");
            LengthPrefixedText.Append(builder, RelocateStart ? "1" : "0");
            LengthPrefixedText.Append(builder, LazyGeneration ? "1" : "0");
            LengthPrefixedText.Append(builder, Fogless ? "1" : "0");
            LengthPrefixedText.Append(builder, NoWater ? "1" : "0");
            LengthPrefixedText.Append(builder, NoVoidWater ? "1" : "0");
            LengthPrefixedText.Append(builder, NoPlane ? "1" : "0");
            LengthPrefixedText.Append(builder, RemoveOldZones ? "1" : "0");
            LengthPrefixedText.Append(builder, GemlessNadir ? "1" : "0");
            LengthPrefixedText.Append(builder, ValidNadir ? "1" : "0");
            LengthPrefixedText.Append(builder, NoRisingGhosts ? "1" : "0");
            LengthPrefixedText.Append(builder, NoSleepFog ? "1" : "0");
            LengthPrefixedText.Append(builder, NoSkyProps ? "1" : "0");
            // Must remain the last append, because TryUpgradeSpatialIdentity re-parses the final
            // field as the biome section.
            LengthPrefixedText.Append(builder, BiomeConfigs.Serialized);
            return builder.ToString();
        }

        /// <summary>
        /// Maps raw settings to the values the identity records, blanking those the resolved mode
        /// ignores. Two configurations that differ only in ignored settings therefore yield the
        /// same identity.
        /// </summary>
        private readonly struct EffectiveLayoutIdentityConfiguration
        {
            internal EffectiveLayoutIdentityConfiguration(
                LayoutId SelectedLayout,
                string ConfiguredOrder,
                bool OrderEnabled,
                bool GenerativeEnabled,
                bool InfiniteEnabled,
                string RepeatableOrder,
                string ChanceList,
                int MapScale,
                int StartingIndex,
                bool RemoveOldEnabled,
                bool WaterFollowsBeachEnabled,
                bool VoidWaterFollowsNadirEnabled,
                bool RelocatePlaneEnabled,
                bool NoWaterEnabled,
                bool NoVoidWaterEnabled,
                bool NoPlaneEnabled,
                BiomeLayoutConfigSnapshot BiomeConfiguration)
            {
                // The mode is resolved from the raw inputs. The recorded DoOrder, GenerativeMap
                // and InfiniteMap reflect the resolved mode, not the flags as passed.
                MapLayoutMode mode = MapLayoutModeResolver.Resolve(
                    SelectedLayout,
                    OrderEnabled,
                    GenerativeEnabled,
                    InfiniteEnabled);
                // Example: with a configured order of "x" and a resolved mode of Generative,
                // LayoutOrder becomes empty and DoOrder false, the same as an identity built with
                // no order at all.
                LayoutOrder = mode == MapLayoutMode.Ordered ? ConfiguredOrder : string.Empty;
                DoOrder = mode == MapLayoutMode.Ordered;
                GenerativeMap = mode == MapLayoutMode.Generative;
                InfiniteMap = mode == MapLayoutMode.Infinite;
                // The repeatable list, chance list, scale, begin index and remove-old flag are
                // recorded only in infinite mode; in other modes they become empty strings, zero
                // or false.
                Repeatable = InfiniteMap ? RepeatableOrder : string.Empty;
                Chances = InfiniteMap ? ChanceList : string.Empty;
                Scale = InfiniteMap ? MapScale : 0;
                BeginIndex = InfiniteMap ? StartingIndex : 0;
                RemoveOld = InfiniteMap && RemoveOldEnabled;
                // A follow flag is recorded as false whenever the matching No flag removes that
                // feature. For example, WaterFollowsBeach true with NoWater true records false.
                // The No flags themselves are still encoded separately by LayoutIdentity.
                WaterFollowsBeach = !NoWaterEnabled && WaterFollowsBeachEnabled;
                VoidWaterFollowsNadir = !NoVoidWaterEnabled && VoidWaterFollowsNadirEnabled;
                RelocatePlane = !NoPlaneEnabled && RelocatePlaneEnabled;
                // Spawn chances are kept only in generative mode; in other modes they are
                // normalized to the canonical value.
                BiomeConfigs = GenerativeMap
                    ? BiomeConfiguration
                    : NormalizeInactiveSpawnChances(BiomeConfiguration);
            }

            internal string LayoutOrder { get; }
            internal bool DoOrder { get; }
            internal bool GenerativeMap { get; }
            internal bool InfiniteMap { get; }
            internal string Repeatable { get; }
            internal string Chances { get; }
            internal int Scale { get; }
            internal int BeginIndex { get; }
            internal bool RemoveOld { get; }
            internal bool WaterFollowsBeach { get; }
            internal bool VoidWaterFollowsNadir { get; }
            internal bool RelocatePlane { get; }
            internal BiomeLayoutConfigSnapshot BiomeConfigs { get; }
        }

        /// <summary>
        /// Outside generative mapping the biome spawn chances have no effect, so
        /// they are set to a canonical value and never cause a save to be rejected.
        /// </summary>
        private static BiomeLayoutConfigSnapshot NormalizeInactiveSpawnChances(
            BiomeLayoutConfigSnapshot Source)
        {
            System.Collections.Generic.IReadOnlyList<BiomeLayoutConfigValues> values =
                Source.Values;
            // The first pass only checks whether any chance differs from the canonical value. When
            // none do, including for an empty list, the source snapshot is returned unchanged and
            // nothing is allocated.
            bool dirty = false;
            for (int i = 0; i < values.Count; i++)
            {
                if (values[i].SpawnChance != CanonicalInactiveSpawnChance)
                {
                    dirty = true;
                    break;
                }
            }

            if (!dirty)
            {
                return Source;
            }

            // Each entry is copied with every field except SpawnChance taken from the source, and
            // NativeVariations and SpatialValues carry over to the new snapshot.
            BiomeLayoutConfigValues[] normalized =
                new BiomeLayoutConfigValues[values.Count];
            for (int i = 0; i < normalized.Length; i++)
            {
                BiomeLayoutConfigValues value = values[i];
                normalized[i] = new BiomeLayoutConfigValues(
                    value.Id,
                    value.Favorites,
                    value.Overwrites,
                    value.Before,
                    value.After,
                    CanonicalInactiveSpawnChance,
                    value.Variations);
            }

            return new BiomeLayoutConfigSnapshot(
                normalized,
                Source.NativeVariations,
                Source.SpatialValues);
        }

        /// <summary>
        /// Compares a saved identity with the one built from the captured layout
        /// selection, the map seed, the biome snapshot and the current settings.
        /// </summary>
        internal static bool Matches(
            string SavedIdentity,
            CapturedLayoutSelection Selection,
            int MapSeed,
            BiomeLayoutConfigSnapshot Biomes)
        {
            // The identity is rebuilt from the current settings on every call, so a setting
            // changed after saving makes the comparison fail.
            string current = CreateLocalLayoutIdentity(
                Selection,
                MapSeed,
                Biomes);
            // An ordinal comparison means the identities must match character for character, with
            // no culture rules or case folding.
            return string.Equals(
                SavedIdentity,
                current,
                StringComparison.Ordinal);
        }
    }
}
