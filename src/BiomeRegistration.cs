/*
 * Loads content bundle files from a folder under the BepInEx plugin directory at startup, hashes
 * each one, and registers its configuration defaults, authoring contracts and segment batches. It
 * then seals the registered files against live native content taken from a map handler. SealLive
 * resolves every contract, builds a per-file SHA-256 fingerprint and publishes the native
 * catalogs. Static state shared by both steps is the retained file list, the registration phase
 * and the owned visual and condor sources. DiscoverStartupBundles must seal startup before
 * SealLive will run. SealLive may run again after the first final seal, and each later fingerprint
 * must then match the first.
 */
namespace JALLETIX.Library;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;

internal static class BiomeRegistration
{
    /// <summary>
    /// The phase only moves forward. DiscoverStartupBundles moves it from StartupOpen to
    /// StartupSealed, and the first fully successful SealLive moves it to FinalSealed.
    /// </summary>
    private enum RegistrationPhase
    {
        StartupOpen,
        StartupSealed,
        FinalSealed
    }

    /// <summary>
    /// Chooses how much CollectRollbackFailures undoes. Registration removes registry entries and
    /// unloads the bundle. InitialSeal also unseals the file's final forces first. FinalSeal only
    /// unseals final forces and leaves the file registered and loaded.
    /// </summary>
    private enum RollbackScope
    {
        Registration,
        InitialSeal,
        FinalSeal
    }

    /// <summary>
    /// One loaded bundle file. It owns the open stream and AssetBundle, keeps each batch it
    /// registered so that rollback can undo it, and holds requirement facts that CompleteFacts
    /// folds together from its contracts.
    /// </summary>
    private sealed class ContentFile
    {
        /// <summary>
        /// Each batch field stays null until its registration step returns, so rollback undoes only
        /// the steps that actually ran.
        /// </summary>
        private BiomeAuthoringContract[]? RegisteredAuthoring;
        private CustomBiomeConfigBatch? ConfigurationBatch;
        private SegmentRegistrationBatch? SegmentBatch;

        /// <summary>
        /// Empty until CompleteFacts fills in one entry per registered segment, in segment order.
        /// </summary>
        internal FinalForceAuthoringContract[] FinalForces { get; private set; } = [];

        /// <summary>
        /// Private, so Register is the only way to build a file. That ties construction to a
        /// successful hash and bundle load.
        /// </summary>
        private ContentFile(string Path, AssetBundle Bundle, FileStream BundleStream, string BundleSha256)
        {
            this.Path = Path;
            this.Bundle = Bundle;
            this.BundleStream = BundleStream;
            this.BundleSha256 = BundleSha256;
        }

        internal string Path { get; }
        internal string BundleSha256 { get; }
        private AssetBundle Bundle { get; }
        private FileStream BundleStream { get; }
        /// <summary>
        /// Throws instead of returning null, so reading the contracts before registration stored
        /// them fails with the bundle path in the message.
        /// </summary>
        internal BiomeAuthoringContract[] Authoring => RegisteredAuthoring
            ?? throw new InvalidOperationException("JALLETIX content bundle '" + Path + "' has no authoring registration batch.");
        internal SegmentRegistrationBatch Registration => SegmentBatch
            ?? throw new InvalidOperationException("JALLETIX content bundle '" + Path + "' has no segment registration batch.");
        /// <summary>
        /// Each mask and flag below is a bitwise OR over every contract, or segment for fog, of
        /// this file. A bit is set when any single contract needs it.
        /// </summary>
        internal int RequiredResolverMask { get; private set; }
        internal int RequiredMechanicalHazardMask { get; private set; }
        internal int RequiredVisualMask { get; private set; }
        internal int RequiredParticleMask { get; private set; }
        internal int RequiredEffectParticleMask { get; private set; }
        internal bool NeedsNativeCatalog { get; private set; }
        internal bool RequiresNativeFog { get; private set; }
        internal bool RequiresNativeMaterials { get; private set; }
        internal bool RequiresFogRendering { get; private set; }
        internal bool RequiresNativeBeetles { get; private set; }
        internal bool RequiresNativeZombies { get; private set; }
        internal bool RequiresNativeCondors { get; private set; }
        internal bool RequiresNativeTornados { get; private set; }
        internal bool RequiresNativeTumbleweeds { get; private set; }
        internal bool RequiresNativeEruptions { get; private set; }
        internal bool RequiresNativeRopes { get; private set; }
        internal bool RequiresNativeMountedTools { get; private set; }
        internal int RequiredNativeVineMask { get; private set; }
        internal ulong RequiredNativeActorProfiles { get; private set; }
        /// <summary>
        /// Null until this file first passes a live seal. Every later seal must produce the same
        /// bytes.
        /// </summary>
        internal byte[]? ExternalFingerprint { get; set; }

        /// <summary>
        /// Sets the out hash as soon as hashing finishes. Because out writes reach the caller at
        /// once, the hash can still be logged if a later step throws.
        /// </summary>
        internal static ContentFile Register(string Path, out string? BundleSha256)
        {
            BundleSha256 = null;
            // FileShare.Read lets others read the file but not write it while the stream is held.
            // The stream stays open for the bundle's whole lifetime.
            var BundleStream = new FileStream(
                Path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);
            try
            {
                // Hashes the whole file as lowercase hex with the dashes removed, so bytes AB 0F
                // become "ab0f". A full digest gives 64 characters.
                using (var Sha256 = SHA256.Create())
                    BundleSha256 = System.BitConverter.ToString(Sha256.ComputeHash(BundleStream))
                        .Replace("-", string.Empty)
                        .ToLowerInvariant();
                // Hashing read the stream to its end. Without rewinding, LoadFromStream would
                // start at end of file.
                BundleStream.Position = 0;
                var Bundle = AssetBundle.LoadFromStream(BundleStream);
                // Uses Unity's object truth test, which is false when the load produced no bundle.
                if (!Bundle)
                    throw new IOException("Unity could not load the AssetBundle '" + Path + "'.");
                var File = new ContentFile(Path, Bundle, BundleStream, BundleSha256);
                // Ownership of the stream moves to the ContentFile here. Clearing the local stops
                // the finally block from disposing a stream the bundle still reads, and from then
                // on rollback disposes it.
                BundleStream = null!;

                try
                {
                    // Registration order is: configuration defaults, then authoring, then
                    // segments, then CompleteFacts, then materialize and commit the configuration.
                    // Each batch is stored on the file right after its call, so a later failure
                    // rolls back what came before.
                    var PreparedContent = BiomeContentIngress.Prepare(Bundle);
                    var AuthoringValues = BiomeAuthoringCatalog.Prepare(
                        PreparedContent.Definitions,
                        PreparedContent.DependencySeals);
                    File.ConfigurationBatch = CustomBiomeConfigRegistry.RegisterDefaults(
                        PreparedContent.ConfigurationDefaults);
                    BiomeAuthoringCatalog.Register(AuthoringValues);
                    File.RegisteredAuthoring = AuthoringValues;
                    File.SegmentBatch = SegmentRegistry.RegisterBatch(
                        PreparedContent.Biomes,
                        PreparedContent.Segments,
                        PreparedContent.Groups);
                    File.CompleteFacts();
                    CustomBiomeConfigRegistry.Materialize(File.ConfigurationBatch);
                    CustomBiomeConfigRegistry.Commit(File.ConfigurationBatch);
                    return File;
                }
                catch (Exception Failure)
                {
                    // When rollback succeeds, the original exception is rethrown unchanged. When
                    // rollback also fails, the original is put first in an AggregateException with
                    // the cleanup failures after it, and the startup filter does not match that
                    // type.
                    var Failures = File.CollectRollbackFailures(RollbackScope.Registration);
                    if (Failures == null)
                        throw;
                    Failures.Insert(0, Failure);
                    throw new AggregateException(
                        "JALLETIX content bundle '" + Path + "' registration and rollback both failed.",
                        Failures);
                }
            }
            finally
            {
                BundleStream?.Dispose();
            }
        }

        /// <summary>
        /// Runs every undo step even when an earlier one throws, gathering the exceptions. It
        /// returns null when all steps succeed. Undo runs in reverse of registration: segments,
        /// authoring, configuration, then bundle and stream.
        /// </summary>
        internal List<Exception>? CollectRollbackFailures(RollbackScope Scope)
        {
            List<Exception>? Failures = null;

            if (Scope != RollbackScope.Registration)
                TryCleanup(() => NativeSpawnCatalog.UnsealBatch(FinalForces));
            // A failure after the final seal only withdraws the forces. The file keeps its
            // registrations and loaded bundle.
            if (Scope == RollbackScope.FinalSeal)
                return Failures;

            // Each batch is read into a local so the captured value is the one that passed the
            // null check.
            var Registration = SegmentBatch;
            if (Registration != null)
                TryCleanup(() => SegmentRegistry.UnregisterBatch(Registration));
            var Authoring = RegisteredAuthoring;
            if (Authoring != null)
                TryCleanup(() => BiomeAuthoringCatalog.Unregister(Authoring));
            var Configurations = ConfigurationBatch;
            if (Configurations != null)
                TryCleanup(() => CustomBiomeConfigRegistry.Unregister(Configurations));
            TryCleanup(() =>
            {
                // Passing true also unloads objects already loaded from the bundle. If Unload
                // throws, the stream is not disposed in this step.
                Bundle.Unload(true);
                BundleStream.Dispose();
            });
            return Failures;

            // Creates the failure list only on the first failure, which keeps the null result for
            // a clean rollback.
            void TryCleanup(Action Cleanup)
            {
                try
                {
                    Cleanup();
                }
                catch (Exception Failure)
                {
                    (Failures ??= new List<Exception>()).Add(Failure);
                }
            }
        }

        /// <summary>
        /// Must run after the authoring and segment batches are stored, because the Registration
        /// and Authoring properties throw while they are null.
        /// </summary>
        private void CompleteFacts()
        {
            var Registrations = Registration.Segments;
            FinalForces = new FinalForceAuthoringContract[Registrations.Length];
            for (var Index = 0; Index < Registrations.Length; Index++)
            {
                FinalForces[Index] = Registrations[Index].FinalForce;
                // A Fogless segment counts as needing native fog even when no contract asks for
                // it.
                RequiresNativeFog |= Registrations[Index].FogMode == JalletixFogMode.Fogless;
            }

            foreach (var Contract in Authoring)
            {
                RequiredResolverMask |= Contract.RequiredNativeResolverMask;
                RequiredMechanicalHazardMask |= Contract.RequiredMechanicalHazardMask;
                RequiredVisualMask |= Contract.RequiredNativeVisualMask;
                RequiredParticleMask |= Contract.RequiredNativeParticleMask;
                RequiredEffectParticleMask |= Contract.RequiredNativeEffectParticleMask;
                NeedsNativeCatalog |= Contract.NeedsNativeCatalog;
                RequiresNativeFog |= Contract.RequiresNativeFog;
                // Material needs are taken from whether any material contract exists. Fog
                // rendering is needed when there are fog zones or any fixed or generated flows.
                RequiresNativeMaterials |= Contract.NativeMaterialContracts.Count != 0;
                RequiresFogRendering |= Contract.FogZoneContracts.Count != 0 || Contract.HasFixedFlows || Contract.HasGeneratedFlows;
                RequiresNativeBeetles |= Contract.RequiresNativeBeetles;
                RequiresNativeZombies |= Contract.RequiresNativeZombies;
                RequiresNativeCondors |= Contract.RequiresNativeCondors;
                RequiresNativeTornados |= Contract.RequiresNativeTornados;
                RequiresNativeTumbleweeds |= Contract.RequiresNativeTumbleweeds;
                RequiresNativeEruptions |= Contract.RequiresNativeEruptions;
                RequiresNativeRopes |= Contract.RequiresNativeRopes;
                RequiresNativeMountedTools |= Contract.RequiresNativeMountedTools;
                RequiredNativeVineMask |= Contract.RequiredNativeVineMask;
                RequiredNativeActorProfiles |= Contract.RequiredNativeActorProfiles;
            }
        }
    }

    /// <summary>
    /// Holds files in the sorted path order used by discovery. Live sealing removes rejected files
    /// in place.
    /// </summary>
    private static readonly List<ContentFile> RetainedFiles = [];
    /// <summary>
    /// The module version id of the plugin assembly. It is stamped into every bundle-result log
    /// line.
    /// </summary>
    private static readonly Guid RuntimeMvid = typeof(Plugin).Assembly.ManifestModule.ModuleVersionId;
    private const string BundleDirectoryName = "JALLETIX_Biomes";
    /// <summary>
    /// Written first into every fingerprint, so changing this string changes the fingerprint of
    /// every file.
    /// </summary>
    private const string ExternalFingerprintProtocol = "af.jalletix.library/content-file-external/v15";
    private static RegistrationPhase Phase = RegistrationPhase.StartupOpen;
    /// <summary>
    /// Own the native visual and condor sources from the last successful seal. They are released by
    /// the next seal or by ClearLiveCatalogs.
    /// </summary>
    private static NativeVisualSeal? NativeVisualOwner;
    private static NativeCondorSource? NativeCondorOwner;

    /// <summary>
    /// Checks only the first retained file whose bare file name matches exactly, case included. Its
    /// hash is compared ignoring case because stored hashes are lowercase. It throws when no name
    /// matches or when the hash differs.
    /// </summary>
    internal static void RequireToolBundle(string FileName, string Sha256)
    {
        foreach (var File in RetainedFiles)
        {
            if (!string.Equals(
                Path.GetFileName(File.Path),
                FileName,
                StringComparison.Ordinal))
                continue;
            if (!string.Equals(
                File.BundleSha256,
                Sha256,
                StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "The registered bundle differs from the native content request.");
            return;
        }

        throw new InvalidOperationException(
            "The native content request bundle is not registered.");
    }

    internal static void DiscoverStartupBundles()
    {
        // Does nothing once startup is sealed. After a failed run the phase is still StartupOpen,
        // so discovery can be tried again.
        if (Phase != RegistrationPhase.StartupOpen)
            return;

        var Directory = Path.Combine(BepInEx.Paths.PluginPath, BundleDirectoryName);
        string[] Paths;
        try
        {
            Paths = System.IO.Directory.GetFiles(Directory, "*.jalletix", SearchOption.TopDirectoryOnly);
        }
        catch (DirectoryNotFoundException)
        {
            // A missing folder counts as no bundles. Startup still seals with an empty list.
            Paths = Array.Empty<string>();
        }

        // GetFiles matches "*.jalletix" loosely and may also return other extensions or other letter
        // cases. This ordinal filter keeps only names ending exactly in ".jalletix".
        Paths = System.Array.FindAll(
            Paths,
            Path => string.Equals(
                System.IO.Path.GetExtension(Path),
                ".jalletix",
                StringComparison.Ordinal));
        // Full paths make the ordinal comparison against retained paths and the sort give the same
        // result however the path was spelled.
        for (var Index = 0; Index < Paths.Length; Index++)
            Paths[Index] = System.IO.Path.GetFullPath(Paths[Index]);
        // Ordinal sorting fixes the registration order regardless of how the file system lists the
        // files.
        Array.Sort(Paths, StringComparer.Ordinal);
        try
        {
            foreach (var Path in Paths)
            {
                // Skips paths kept by an earlier failed run of this method, so a retry does not
                // load the same bundle twice.
                var AlreadyRegistered = false;
                foreach (var RetainedFile in RetainedFiles)
                {
                    if (!string.Equals(
                            RetainedFile.Path,
                            Path,
                            StringComparison.Ordinal))
                        continue;

                    AlreadyRegistered = true;
                    break;
                }

                if (AlreadyRegistered)
                    continue;

                string? BundleSha256 = null;
                try
                {
                    var File = ContentFile.Register(Path, out BundleSha256);
                    RetainedFiles.Add(File);
                }
                catch (Exception Failure) when (Failure is IOException
                    or InvalidDataException
                    or UnauthorizedAccessException
                    or ArgumentException
                    or NotSupportedException
                    || Failure.GetType() == typeof(InvalidOperationException))
                {
                    RejectStartupBundle(Path, BundleSha256, Failure);
                }
                catch
                {
                    // Logs the hash when one was computed, then aborts the whole discovery. The
                    // outer catch then logs every retained file.
                    if (BundleSha256 != null)
                        Plugin.JALLETIXLog.LogError(BundleResult(BundleSha256, "startup", "rejected"));
                    throw;
                }
            }
            // Both startup seals run only after every path is handled. The phase advances only
            // when both succeed.
            CustomBiomeConfigRegistry.SealStartup();
            SegmentRegistry.SealStartup();
            Phase = RegistrationPhase.StartupSealed;
        }
        catch
        {
            // Marks every file kept so far as rejected but leaves them in the list for a retry.
            foreach (var File in RetainedFiles)
                Plugin.JALLETIXLog.LogError(BundleResult(File.BundleSha256, "startup", "rejected"));
            throw;
        }
    }

    private static void RejectStartupBundle(string Path, string? BundleSha256, Exception Failure)
    {
        var Message = $"Rejected JALLETIX content bundle '{Path}': {Failure}";
        // The hash is null when failure came before hashing finished, for example when the file
        // could not be opened. The message then has no bundle-result prefix.
        Plugin.JALLETIXLog.LogError(BundleSha256 == null
            ? Message
            : BundleResult(BundleSha256, "startup", "rejected") + ": " + Message);
    }

    /// <summary>
    /// Builds a line such as "JALLETIX bundle-result/v1 bundleSha256=ab0f…
    /// runtimeMvid=&lt;hyphenated guid&gt; stage=live outcome=accepted". The D format writes the
    /// guid as 32 hyphenated digits.
    /// </summary>
    private static string BundleResult(string BundleSha256, string Stage, string Outcome) =>
        $"JALLETIX bundle-result/v1 bundleSha256={BundleSha256} runtimeMvid={RuntimeMvid:D} stage={Stage} outcome={Outcome}";

    /// <summary>
    /// Resolves every retained file against live native content, fingerprints it and publishes the
    /// catalogs. Before the final seal, a failing file is rolled back, dropped and logged, and the
    /// others continue. After it, any failing file aborts the whole call.
    /// </summary>
    internal static void SealLive(MapHandler Handler, NativeSegmentCatalog NativeCatalog)
    {
        if (!Handler)
            throw new ArgumentNullException(nameof(Handler));
        if (NativeCatalog == null)
            throw new ArgumentNullException(nameof(NativeCatalog));
        var NativeSources = NativeCatalog.Sources;
        // Runs only after DiscoverStartupBundles has sealed startup. The native sources are read
        // before this check.
        if (Phase == RegistrationPhase.StartupOpen)
            throw new InvalidOperationException("JALLETIX content startup registration is not sealed.");
        PluginEntityFactoryRegistry.Seal();

        // These locals hold resources that the finally block releases unless ownership moves to
        // the static owners at the end.
        NativeLuggageCatalog? NativeLuggage = null;
        NativeVisualSeal? VisualSeal = null;
        NativeCondorSource? PendingCondors = null;
        var StartupTicket = NativeContentTools.CaptureStartupTicket();
        try
        {
            // Clears what the previous seal published, and releases the visual source it owned,
            // before building new state.
            NativeLuggageCatalog.Clear();
            BiomeAuthoringCatalog.ClearExternal();
            ReleaseNativeCondors();
            var RetainedVisuals = NativeVisualOwner;
            NativeVisualOwner = null;
            RetainedVisuals?.Release();
            var NeedsNativeLuggage = false;
            var ExportRequested = NativeContentTools.ExportRequested;
            // Native content props are needed for export, for any contract that asks for them, or
            // for any final force with at least one force name.
            var RequiresNativeContentProps = ExportRequested;
            foreach (var File in RetainedFiles)
            {
                NeedsNativeLuggage |= File.NeedsNativeCatalog;
                foreach (var Contract in File.Authoring)
                    RequiresNativeContentProps |= Contract.RequiresNativeContentProps;
                foreach (var FinalForce in File.FinalForces)
                {
                    if (FinalForce.ForceNames.Count == 0)
                        continue;
                    RequiresNativeContentProps = true;
                    break;
                }
            }
            ItemDatabaseCatalog NativeContentProps = null!;
            // With no files and no export an empty seal is used and NativeContentProps stays null.
            // It is never read in that case because the per-file loop does not run.
            if (RetainedFiles.Count == 0 && !ExportRequested)
                NativeSpawnCatalog.BeginEmptySeal();
            else
                NativeContentProps = NativeSpawnCatalog.BeginContentSeal(
                    NativeSources,
                    RequiresNativeContentProps);
            var ResolverSeal = NativeResolverSourceCatalog.BeginSeal(NativeCatalog);
            var MechanicalHazardSeal = NativeMechanicalHazards.BeginSeal(NativeCatalog);
            var VineSeal = NativeVineRecipes.BeginSeal(NativeCatalog);
            var VisualBuilder = new NativeVisualSeal(Handler, NativeSources);
            VisualSeal = VisualBuilder;

            // Each native source is captured at most once per call, on first use by a file or by
            // export. A Lazy using this mode caches a thrown exception, so one failed capture
            // fails every later file that needs the same source.
            Lazy<NativeBeetleSource>? Beetles = null;
            Lazy<NativeZombieSource>? Zombies = null;
            Lazy<NativeCondorSource>? Condors = null;
            Lazy<NativeTornadoSource>? Tornados = null;
            Lazy<NativeTumbleweedSource>? Tumbleweeds = null;
            Lazy<NativeEruptionSource>? Eruptions = null;
            Lazy<NativeHangingRopeSource>? Ropes = null;
            Lazy<NativeMountedToolSource>? MountedTools = null;
            NativeActorProfileSources? ActorProfiles = null;
            Exception? NativeLuggageFailure = null;
            // A luggage catalog failure is saved rather than thrown. Only files that need the
            // native catalog fail because of it.
            if (NeedsNativeLuggage)
            {
                try
                {
                    NativeLuggage = NativeLuggageCatalog.CreateCanonicalCatalog(Handler);
                }
                catch (Exception Failure)
                {
                    NativeLuggageFailure = Failure;
                }
            }
            // These masks only collect requirements from files that commit, and they feed the
            // final CompleteSeal calls.
            var ResolverRequirementMask = 0;
            var VisualRequirementMask = 0;
            var ParticleRequirementMask = 0;
            var EffectParticleRequirementMask = 0;
            // Uses an index because rejected files are removed in place. The decrement in the
            // catch keeps the next file at the same index.
            for (var Index = 0; Index < RetainedFiles.Count; Index++)
            {
                var File = RetainedFiles[Index];
                try
                {
                    // Per file the order is: validate, prepare seals, capture sources, resolve
                    // each contract, seal final forces, fingerprint, compare, then commit.
                    // Resolver and visual preparations are committed only after the fingerprint
                    // check passes.
                    SegmentRegistry.ValidateBatch(File.Registration);
                    var PreparedResolvers = ResolverSeal.Prepare(File.RequiredResolverMask);
                    // A zero mask gives null. The fingerprint then skips that source through its
                    // null-conditional writes.
                    var PreparedMechanicalHazards = File.RequiredMechanicalHazardMask == 0
                        ? null
                        : MechanicalHazardSeal.Prepare(File.RequiredMechanicalHazardMask);
                    var PreparedVines = File.RequiredNativeVineMask == 0
                        ? null
                        : VineSeal.Prepare(File.RequiredNativeVineMask);
                    var PreparedVisuals = VisualBuilder.Prepare(
                        File.RequiredVisualMask,
                        File.RequiredParticleMask,
                        File.RequiresNativeFog,
                        File.RequiredEffectParticleMask);
                    // Sources a file does not require stay null. They are handed on with the
                    // null-forgiving operator, and CreateExternalFingerprint tolerates nulls.
                    var FileBeetles = File.RequiresNativeBeetles
                        ? (Beetles ??= new(() => NativeBeetleSource.Capture(NativeCatalog), LazyThreadSafetyMode.None)).Value
                        : null;
                    var FileZombies = File.RequiresNativeZombies
                        ? (Zombies ??= new(() => NativeZombieSource.Capture(NativeCatalog), LazyThreadSafetyMode.None)).Value
                        : null;
                    // The condor factory also stores the capture in PendingCondors, so the finally
                    // block releases it when the seal fails before ownership moves.
                    var FileCondors = File.RequiresNativeCondors
                        ? (Condors ??= new(() => PendingCondors = NativeCondorSource.Capture(NativeCatalog), LazyThreadSafetyMode.None)).Value
                        : null;
                    var FileTornados = File.RequiresNativeTornados
                        ? (Tornados ??= new(() => NativeTornadoSource.Capture(NativeCatalog), LazyThreadSafetyMode.None)).Value
                        : null;
                    var FileTumbleweeds = File.RequiresNativeTumbleweeds
                        ? (Tumbleweeds ??= new(() => NativeTumbleweedSource.Capture(NativeCatalog), LazyThreadSafetyMode.None)).Value
                        : null;
                    var FileEruptions = File.RequiresNativeEruptions
                        ? (Eruptions ??= new(() => NativeEruptionSource.Capture(NativeCatalog), LazyThreadSafetyMode.None)).Value
                        : null;
                    var FileRopes = File.RequiresNativeRopes
                        ? (Ropes ??= new(NativeHangingRopeSource.Capture, LazyThreadSafetyMode.None)).Value
                        : null;
                    var FileMountedTools = File.RequiresNativeMountedTools
                        ? (MountedTools ??= new(() => NativeMountedToolSource.Capture(NativeCatalog), LazyThreadSafetyMode.None)).Value
                        : null;
                    var FileActorProfiles = File.RequiredNativeActorProfiles == 0
                        ? null
                        : ActorProfiles ??= new NativeActorProfileSources(NativeCatalog);
                    if (NativeLuggageFailure != null && File.NeedsNativeCatalog)
                        throw new InvalidOperationException(
                            "PEAK's canonical native luggage catalog is unavailable.",
                            NativeLuggageFailure);
                    foreach (var Contract in File.Authoring)
                    {
                        Contract.ValidateSource();
                        Contract.ResolveExternal(
                            NativeContentProps,
                            NativeLuggage,
                            PreparedVisuals,
                            File.RequiresNativeMaterials
                                ? VisualBuilder.Materials
                                : null);
                        Contract.ResolveEntitySources(FileBeetles, FileZombies, FileCondors);
                        Contract.ResolveHazardSources(FileTornados, FileTumbleweeds, FileEruptions);
                        Contract.ResolveNativeActorProfiles(FileActorProfiles);
                        Contract.ResolveMechanicalHazards(PreparedMechanicalHazards);
                        Contract.ResolveVineSources(PreparedVines);
                        Contract.ResolveRopeSource(FileRopes, FileMountedTools);
                        // Every contract gets its amulet source from the native entry named
                        // "Beach", whatever its requirement flags say.
                        Contract.ResolveAmuletSource(NativeCatalog.RequireOrdinary("Beach").NadirAmulets);
                    }
                    // Final forces are sealed before the fingerprint check. That is why the
                    // InitialSeal and FinalSeal rollbacks unseal them.
                    NativeSpawnCatalog.SealBatch(File.FinalForces);
                    var ExternalFingerprint = CreateExternalFingerprint(
                        File,
                        PreparedResolvers,
                        PreparedVisuals,
                        FileBeetles!,
                        FileZombies!,
                        FileCondors!,
                        FileTornados!,
                        FileTumbleweeds!,
                        FileRopes!,
                        PreparedMechanicalHazards,
                        FileMountedTools!,
                        PreparedVines,
                        FileActorProfiles,
                        FileEruptions!);
                    // On a repeated seal the new fingerprint must equal the one stored by the
                    // first successful seal. Otherwise the file fails.
                    if (File.ExternalFingerprint is { } ArtifactFingerprint
                        && !DeterministicObjectIdentity.SameHash(ArtifactFingerprint, ExternalFingerprint))
                        throw new InvalidOperationException(
                            "JALLETIX content bundle '" + File.Path
                            + "' changed its live external compatibility fingerprint.");
                    ResolverSeal.Commit(PreparedResolvers);
                    VisualBuilder.Commit(PreparedVisuals);
                    // Stores the fingerprint only the first time, so later seals are always
                    // compared with the original.
                    File.ExternalFingerprint ??= ExternalFingerprint;
                    ResolverRequirementMask |= PreparedResolvers.RequiredMask;
                    VisualRequirementMask |= PreparedVisuals.RequiredMask;
                    ParticleRequirementMask |= PreparedVisuals.RequiredParticleMask;
                    EffectParticleRequirementMask |= PreparedVisuals.RequiredEffectParticleMask;
                }
                catch (Exception Failure)
                {
                    // Before the final seal a file is rolled back fully, removed and logged, and
                    // sealing continues. After it, only its forces are unsealed and the failure
                    // aborts the call. A failed cleanup aborts in either phase.
                    var Scope = Phase == RegistrationPhase.FinalSealed
                        ? RollbackScope.FinalSeal
                        : RollbackScope.InitialSeal;
                    var CleanupFailures = File.CollectRollbackFailures(Scope);
                    if (CleanupFailures != null)
                    {
                        CleanupFailures.Insert(0, Failure);
                        throw new AggregateException(
                            "JALLETIX content bundle '" + File.Path
                            + "' failed live compatibility sealing.",
                            CleanupFailures);
                    }
                    if (Scope == RollbackScope.FinalSeal)
                        throw;
                    RetainedFiles.RemoveAt(Index);
                    Index--;
                    Plugin.JALLETIXLog.LogError(
                        $"{BundleResult(File.BundleSha256, "live", "rejected")}: Rejected JALLETIX content bundle '{File.Path}' during live compatibility sealing: {Failure}");
                }
            }

            // Export captures every native source even when no file asked for it, then records
            // rigs and recipes. Only eruption and per-profile lookups that throw
            // InvalidOperationException are turned into warnings.
            if (ExportRequested)
            {
                var ExportBeetles = (Beetles ??= new(() => NativeBeetleSource.Capture(NativeCatalog), LazyThreadSafetyMode.None)).Value;
                var ExportZombies = (Zombies ??= new(() => NativeZombieSource.Capture(NativeCatalog), LazyThreadSafetyMode.None)).Value;
                var ExportCondors = (Condors ??= new(() => PendingCondors = NativeCondorSource.Capture(NativeCatalog), LazyThreadSafetyMode.None)).Value;
                var ExportTornados = (Tornados ??= new(() => NativeTornadoSource.Capture(NativeCatalog), LazyThreadSafetyMode.None)).Value;
                var ExportTumbleweeds = (Tumbleweeds ??= new(() => NativeTumbleweedSource.Capture(NativeCatalog), LazyThreadSafetyMode.None)).Value;
                NativeContentTools.CaptureRig("Beetle", ExportBeetles.SkinDescriptor);
                NativeContentTools.CaptureRig("Condor", ExportCondors.SkinDescriptor);
                var RopeTemplate = (Ropes ??= new(NativeHangingRopeSource.Capture, LazyThreadSafetyMode.None)).Value;
                NativeContentTools.CaptureRig("RopeDynamic", RopeTemplate.SkinDescriptor);
                NativeContentTools.CaptureRecipe(
                    NativeContentPickKind.Actor,
                    typeof(JalletixBeetleZoneSource).FullName,
                    "Beetle",
                    ManifestEncoding.CreateRevision(ExportBeetles.WriteManifest));
                NativeContentTools.CaptureRecipe(
                    NativeContentPickKind.Actor,
                    typeof(JalletixMushroomZombieZoneSource).FullName,
                    "Mushroom Zombie",
                    ManifestEncoding.CreateRevision(ExportZombies.WriteManifest));
                NativeContentTools.CaptureRecipe(
                    NativeContentPickKind.Actor,
                    typeof(JalletixCondorZoneSource).FullName,
                    "Condor",
                    ManifestEncoding.CreateRevision(ExportCondors.WriteManifest));
                NativeContentTools.CaptureRecipe(
                    NativeContentPickKind.Actor,
                    typeof(JalletixTornadoZoneSource).FullName,
                    "Tornado",
                    ManifestEncoding.CreateRevision(ExportTornados.WriteManifest));
                NativeContentTools.CaptureRecipe(
                    NativeContentPickKind.Actor,
                    typeof(JalletixTumbleweedZoneSource).FullName,
                    "Tumbleweed",
                    ManifestEncoding.CreateRevision(ExportTumbleweeds.WriteManifest));
                try
                {
                    var ExportEruptions = (Eruptions ??= new(() => NativeEruptionSource.Capture(NativeCatalog), LazyThreadSafetyMode.None)).Value;
                    NativeContentTools.CaptureRecipe(
                        NativeContentPickKind.Actor,
                        typeof(JalletixEruptionZoneSource).FullName,
                        "Caldera Eruption",
                        ManifestEncoding.CreateRevision(ExportEruptions.WriteManifest));
                }
                catch (InvalidOperationException Failure)
                {
                    Plugin.JALLETIXLog.LogWarning(
                        "Native caldera eruption was not exported: " + Failure.Message);
                }
                ActorProfiles ??= new NativeActorProfileSources(NativeCatalog);
                // Each profile failure is logged on its own, so one missing profile does not stop
                // the rest from exporting.
                foreach (var Profile in NativeActorProfileTable.All)
                {
                    try
                    {
                        var Source = ActorProfiles.Require(Profile);
                        NativeContentTools.CaptureRecipe(
                            NativeContentPickKind.Actor,
                            typeof(JalletixNativeActorZoneSource).FullName + "/" + Profile.ToString(),
                            NativeActorProfileTable.Get(Profile).Label,
                            ManifestEncoding.CreateRevision(Source.WriteManifest));
                    }
                    catch (InvalidOperationException Failure)
                    {
                        Plugin.JALLETIXLog.LogWarning(
                            $"Native actor profile '{Profile}' was not exported: {Failure.Message}");
                    }
                }
                const int ExportResolvers = 126;
                var ExportResolverBatch = ResolverSeal.Prepare(ExportResolvers);
                // This walks every enum value from Rain through SporeCloud inclusive, one by
                // one. It assumes the values in between are contiguous. SporeCloud writes its
                // manifest through a different source than the weather kinds.
                for (var Resolver = (byte)JALLETIXNativeResolverKind.Rain;
                     Resolver <= (byte)JALLETIXNativeResolverKind.SporeCloud;
                     Resolver++)
                {
                    var Kind = (JALLETIXNativeResolverKind)Resolver;
                    var Name = Kind.ToString();
                    NativeContentTools.CaptureRecipe(
                        NativeContentPickKind.Resolver,
                        Name,
                        Name,
                        ManifestEncoding.CreateRevision(Kind == JALLETIXNativeResolverKind.SporeCloud
                            ? new Action<BinaryWriter>(ExportResolverBatch.SporeCloud().WriteManifest)
                            : ExportResolverBatch.Weather(Kind).WriteManifest));
                }
                var VisualSources = VisualBuilder.Prepare(
                    4094,
                    0,
                    false,
                    0);
                // Walks the visual preset values from Beach to Nadir inclusive by byte value. It
                // relies on the values in between being contiguous, in the same way as the
                // resolver loop.
                for (var Preset = (byte)JalletixNativeVisualPreset.Beach;
                     Preset <= (byte)JalletixNativeVisualPreset.Nadir;
                     Preset++)
                {
                    var Value = (JalletixNativeVisualPreset)Preset;
                    var Name = Value.ToString();
                    NativeContentTools.CaptureRecipe(
                        NativeContentPickKind.Visual,
                        Name,
                        Name,
                        ManifestEncoding.CreateRevision(Writer =>
                            VisualSources.Require(Value).WriteManifest(Writer, false)));
                }
                NativeContentTools.CaptureForceContent();
            }
            // Completes the seals using only the masks gathered from committed files.
            NativeSpawnCatalog.CompleteSeal();
            NativeResolverSourceCatalog.CompleteSeal(
                ResolverSeal,
                ResolverRequirementMask);
            NativeFogRuntime.Publish(
                VisualBuilder.Complete(
                    VisualRequirementMask,
                    ParticleRequirementMask,
                    EffectParticleRequirementMask).Fog);
            // Fog rendering is prepared once with the shader adapters of every retained file, as
            // soon as any one file needs it. The break stops it being prepared again.
            foreach (var File in RetainedFiles)
            {
                if (!File.RequiresFogRendering)
                    continue;
                VisualBuilder.PrepareFogRendering(
                    RetainedFiles
                        .SelectMany(File => File.Authoring)
                        .SelectMany(Contract => Contract.FogShaderAdapters));
                break;
            }
            // Ownership moves to the statics. Clearing the locals keeps the finally block from
            // releasing resources that are now published.
            NativeVisualOwner = VisualBuilder;
            VisualSeal = null;
            NativeCondorOwner = PendingCondors;
            PendingCondors = null;
            NativeLuggageCatalog.Publish(NativeLuggage);
            // A repeated seal stops here. The fingerprints and registries were already published
            // by the first one.
            if (Phase == RegistrationPhase.FinalSealed)
            {
                NativeContentTools.AcceptLiveCatalog();
                return;
            }

            // Every retained file must have a fingerprint by now. Sorting the records by byte
            // order makes the published set independent of file order, so a record starting 01 FF
            // sorts before one starting 02.
            var CompatibilityRecords = new byte[RetainedFiles.Count][];
            for (var Index = 0; Index < CompatibilityRecords.Length; Index++)
                CompatibilityRecords[Index] = RetainedFiles[Index].ExternalFingerprint
                    ?? throw new InvalidOperationException(
                        "JALLETIX content bundle '" + RetainedFiles[Index].Path + "' has no external compatibility fingerprint.");
            Array.Sort(CompatibilityRecords, (Left, Right) => Left.AsSpan().SequenceCompareTo(Right));
            SegmentRegistry.PublishFinal(CompatibilityRecords);
            BiomeAuthoringCatalog.SealRegistry();
            CustomBiomeConfigRegistry.SealRegistry();
            // The phase becomes FinalSealed only after the final records and both registries are
            // sealed.
            Phase = RegistrationPhase.FinalSealed;
            NativeContentTools.AcceptLiveCatalog();
            foreach (var File in RetainedFiles)
                Plugin.JALLETIXLog.LogInfo(BundleResult(File.BundleSha256, "live", "accepted"));
        }
        catch (Exception Failure)
        {
            // Logs every retained file as rejected, reports the failure against the startup
            // ticket, and clears live state. The retained files themselves stay registered.
            foreach (var File in RetainedFiles)
                Plugin.JALLETIXLog.LogError(BundleResult(File.BundleSha256, "live", "rejected"));
            NativeContentTools.StartupFailed(
                StartupTicket,
                Failure);
            ClearLiveCatalogs();
            throw;
        }
        finally
        {
            // The nested finally releases pending condors even if releasing the visual seal
            // throws. Both are non-null only when ownership was not handed over.
            try
            {
                VisualSeal?.Release();
            }
            finally
            {
                PendingCondors?.Release();
            }
        }
    }

    /// <summary>
    /// Resets every published native catalog and releases the owned sources. Retained files and the
    /// phase are left unchanged.
    /// </summary>
    internal static void ClearLiveCatalogs()
    {
        NativeLuggageCatalog.Clear();
        BiomeAuthoringCatalog.ClearExternal();
        ReleaseNativeCondors();
        NativeSpawnCatalog.Clear();
        NativeResolverSourceCatalog.Clear();
        NativeFogRuntime.Clear();
        var RetainedVisuals = NativeVisualOwner;
        NativeVisualOwner = null;
        RetainedVisuals?.Release();
    }

    private static void ReleaseNativeCondors()
    {
        // The owner is cleared before release, so a throwing Release leaves no stale reference and
        // a second call does nothing.
        var Retained = NativeCondorOwner;
        NativeCondorOwner = null;
        Retained?.Release();
    }

    /// <summary>
    /// Writes a fixed-order binary manifest of the file and its resolved native sources, then
    /// returns its 32-byte SHA-256. Null sources write nothing. Beetles and eruptions are preceded
    /// by tag strings, and the other sources are not.
    /// </summary>
    private static byte[] CreateExternalFingerprint(
        ContentFile File,
        NativeResolverSourceCatalog.Batch Resolvers,
        NativeVisualSources Visuals,
        NativeBeetleSource Beetles,
        NativeZombieSource Zombies,
        NativeCondorSource Condors,
        NativeTornadoSource Tornados,
        NativeTumbleweedSource Tumbleweeds,
        NativeHangingRopeSource Ropes,
        NativeMechanicalHazards Mechanical,
        NativeMountedToolSource MountedTool,
        NativeVineRecipes Vines,
        NativeActorProfileSources? ActorProfiles = null,
        NativeEruptionSource? Eruptions = null)
    {
        using var Memory = new MemoryStream();
        // The encoding writes no byte order mark and throws on invalid strings. leaveOpen keeps
        // the stream readable after disposing the writer flushes it.
        using (var Writer = new BinaryWriter(Memory, new UTF8Encoding(false, true), true))
        {
            Writer.Write(ExternalFingerprintProtocol);
            File.Registration.WriteGroupManifest(Writer);
            Writer.Write(File.Authoring.Length);
            foreach (var Contract in File.Authoring)
                Contract.WriteManifest(Writer);
            Writer.Write(File.FinalForces.Length);
            foreach (var FinalForce in File.FinalForces)
                FinalForce.WriteExternalFingerprint(Writer);
            Writer.Write(Resolvers.RequiredMask);
            if (Resolvers.RequiredMask != 0)
                Resolvers.WriteManifest(Writer);
            Visuals.WriteManifest(Writer);
            var Fog = Visuals.Fog;
            // A file that requires native fog must have a fog source, and a file that does not
            // must have none. Either mismatch throws instead of being fingerprinted.
            if (File.RequiresNativeFog != (Fog != null))
                throw new InvalidOperationException(
                    "A content file's native fog source does not match its sealed requirements.");
            Writer.Write(File.RequiresNativeFog);
            Fog?.WriteManifest(Writer);
            if (File.RequiresFogRendering)
                NativeFogRenderRuntime.WriteRenderManifest(Writer);
            if (Beetles != null)
            {
                Writer.Write("JALLETIX/NativeBeetle/v1");
                Beetles.WriteManifest(Writer);
            }
            Zombies?.WriteManifest(Writer);
            Condors?.WriteManifest(Writer);
            Tornados?.WriteManifest(Writer);
            Tumbleweeds?.WriteManifest(Writer);
            Ropes?.WriteManifest(Writer);
            Mechanical?.WriteManifest(Writer);
            MountedTool?.WriteManifest(Writer);
            Vines?.WriteManifest(Writer);
            // When profiles are required, missing profile sources throw instead of writing a
            // fingerprint without them.
            if (File.RequiredNativeActorProfiles != 0)
                (ActorProfiles ?? throw new InvalidOperationException(
                        "A content file's native actor profiles were not captured."))
                    .WriteManifest(Writer, File.RequiredNativeActorProfiles);
            if (Eruptions != null)
            {
                Writer.Write("JALLETIX/NativeEruption/v1");
                Eruptions.WriteManifest(Writer);
            }
        }

        using var Sha256 = SHA256.Create();
#pragma warning disable IDE0350
        // GetBuffer avoids a copy. Only the written length is hashed because the buffer may be
        // larger, and the checked cast throws if the length exceeds int range.
        return Sha256.ComputeHash(Memory.GetBuffer(), 0, checked((int)Memory.Length));
#pragma warning restore IDE0350
    }
}
