/*
 * Binds cloned copies of the game's Gloom voice manager to the map slots they occupy, so each
 * clone works only while the player is inside its own two-slot Gloom/Citadel span.
 * PrepareGloomVoiceClone runs first: it checks ownership, builds a private fog profile and
 * registers the binding in a weak table keyed by the manager. CommitGloomVoiceClone then gathers
 * the Raven perches once the layout is published and makes the binding Ready. After that, the
 * Harmony prefixes block native Awake and OnLevelGenFinished on registered clones and allow Update
 * only in the owning span. The Dismiss methods end a clone once and disable it.
 */
namespace JALLETIX.Library;

using Peak;
using Peak.Island;
using Peak.Network.NetCode;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

internal sealed class GloomVoiceRuntime
{
    /// <summary>
    /// Pairs a runtime copy of a DayNightProfile with the asset it was copied from, so the copy can
    /// be swapped out and destroyed later.
    /// </summary>
    internal sealed class GloomProfileClone(DayNightProfile SourceProfile, DayNightProfile Value)
    {
        private DayNightProfile Source { get; } = SourceProfile;

        internal DayNightProfile Value { get; } = Value;

        /// <summary>
        /// Points the day/night manager back at the source profile before destroying the copy, so
        /// the manager is never left holding a destroyed object. Calling it again after the copy is
        /// gone does nothing.
        /// </summary>
        internal void Release()
        {
            // Unity's overloaded bool test is false for a destroyed object as well as for null,
            // which makes a second Release a no-op.
            if (!Value)
            {
                return;
            }
            DayNightManager Manager = DayNightManager.instance;
            if (Manager)
            {
                // Reference comparison is used so that only this exact copy is replaced. An
                // unrelated profile the manager holds is left in place.
                if (ReferenceEquals(Manager.currentProfile, Value))
                {
                    Manager.currentProfile = Source;
                }
                if (ReferenceEquals(Manager.newProfile, Value))
                {
                    Manager.newProfile = Source;
                }
            }
            UnityEngine.Object.DestroyImmediate(Value);
        }
    }

    /// <summary>
    /// Per-clone state shared by all slots from FirstSlot to LastSlot, which point at the same
    /// instance. It moves from created to Ready, through Commit, and then to exit-claimed, and
    /// neither step can be undone.
    /// </summary>
    internal sealed class GloomVoiceClone
    {
        /// <summary>
        /// Set once by TryClaimExit and never cleared. From then on the clone is skipped by every
        /// dismiss, capture and update path.
        /// </summary>
        private bool ExitClaimedValue;
        /// <summary>
        /// Set while some caller holds the clone's exit open. During that time
        /// DismissReleasedGloomVoiceClone leaves the clone alone.
        /// </summary>
        private bool ExitDeferredValue;
        /// <summary>
        /// Makes SeedHostAuthority write the host flag only on its first call.
        /// </summary>
        private bool HostAuthoritySeeded;

        internal GloomVoiceClone(
            long RunIdentityValue,
            GloomVoiceConfuser ManagerValue,
            Transform OwnerValue,
            DayNightProfile ProfileValue,
            int FirstSlotValue,
            int LastSlotValue)
        {
            RunIdentity = RunIdentityValue;
            Manager = ManagerValue;
            Owner = OwnerValue;
            Profile = ProfileValue;
            FirstSlot = FirstSlotValue;
            LastSlot = LastSlotValue;
        }

        internal long RunIdentity { get; }

        internal GloomVoiceConfuser Manager { get; }

        internal Transform Owner { get; }

        internal DayNightProfile Profile { get; }

        internal int FirstSlot { get; }

        internal int LastSlot { get; }

        /// <summary>
        /// All Raven perches under Owner, inactive ones included, as gathered by
        /// CollectGloomPerches. It stays null until Commit.
        /// </summary>
        internal RavenPerch[]? FullCatalog { get; private set; }

        internal bool Ready => FullCatalog is not null;

        internal bool ExitClaimed => ExitClaimedValue;

        internal bool ExitDeferred => ExitDeferredValue;

        /// <summary>
        /// Throws unless every index from FirstSlot to LastSlot is in range, not released, and
        /// still refers to this exact binding. With FirstSlot 4 it checks slots 4 and 5.
        /// </summary>
        internal void RequireSlotOwnership(IReadOnlyList<MapSlot> SlotsValue)
        {
            for (int IndexValue = FirstSlot; IndexValue <= LastSlot; IndexValue++)
            {
                if (IndexValue < 0
                    || IndexValue >= SlotsValue.Count
                    || SlotsValue[IndexValue].Released
                    || !ReferenceEquals(SlotsValue[IndexValue].GloomVoice, this))
                {
                    throw new InvalidOperationException(
                        "The generated Gloom voice manager lost its paired slot ownership.");
                }
            }
        }

        /// <summary>
        /// Accepts the catalog only once, and only before an exit has been claimed. Ready becomes
        /// true from this point.
        /// </summary>
        internal void Commit(RavenPerch[] FullCatalogValue)
        {
            if (ExitClaimedValue)
            {
                throw new InvalidOperationException(
                    "An exited Gloom voice clone cannot accept a new Raven perch catalog.");
            }
            if (FullCatalog is not null)
            {
                throw new InvalidOperationException("A Gloom voice clone was committed more than once.");
            }
            FullCatalog = FullCatalogValue;
        }

        /// <summary>
        /// Begin and End must alternate. A second Begin, or an End with no Begin before it, throws
        /// rather than nesting.
        /// </summary>
        internal void BeginExitDeferral()
        {
            if (ExitDeferredValue)
            {
                throw new InvalidOperationException(
                    "A Gloom voice clone already owns a deferred jump exit.");
            }
            ExitDeferredValue = true;
        }

        internal void EndExitDeferral()
        {
            if (!ExitDeferredValue)
            {
                throw new InvalidOperationException(
                    "A Gloom voice clone has no deferred jump exit to release.");
            }
            ExitDeferredValue = false;
        }

        /// <summary>
        /// Only the first call sets the manager's _wasHost field. Later changes to host status are
        /// not written to it by this method.
        /// </summary>
        internal void SeedHostAuthority(bool IsHost)
        {
            if (HostAuthoritySeeded)
            {
                return;
            }
            Manager._wasHost = IsHost;
            HostAuthoritySeeded = true;
        }

        /// <summary>
        /// Returns true to exactly one caller. Every later call returns false, so the dismiss work
        /// runs at most once.
        /// </summary>
        internal bool TryClaimExit()
        {
            if (ExitClaimedValue)
            {
                return false;
            }
            ExitClaimedValue = true;
            return true;
        }
    }

    /// <summary>
    /// Resolved when the type is initialized. If the manager has no parameterless Update, the class
    /// fails to initialize instead of failing later.
    /// </summary>
    internal static readonly MethodInfo UpdateMethod =
        AccessTools.DeclaredMethod(typeof(GloomVoiceConfuser), nameof(GloomVoiceConfuser.Update), Type.EmptyTypes, null)
        ?? throw new MissingMethodException(
            typeof(GloomVoiceConfuser).FullName,
            nameof(GloomVoiceConfuser.Update));

    /// <summary>
    /// A ConditionalWeakTable does not keep a manager alive. A destroyed manager's binding can be
    /// collected, and any manager not in the table is treated as the game's own.
    /// </summary>
    private static readonly ConditionalWeakTable<GloomVoiceConfuser, GloomVoiceClone>
        GloomVoiceBindings = [];

    /// <summary>
    /// Registering the same manager twice throws, so a manager can never end up with two bindings.
    /// </summary>
    private static void RegisterGloomVoiceClone(GloomVoiceClone Binding)
    {
        if (GloomVoiceBindings.TryGetValue(Binding.Manager, out _))
        {
            throw new InvalidOperationException(
                "A cloned Gloom voice manager was registered more than once.");
        }
        GloomVoiceBindings.Add(Binding.Manager, Binding);
    }

    /// <summary>
    /// True only when the first two selected segments form a composite pair with Gloom first and
    /// Citadel second, using case-sensitive ordinal comparison.
    /// </summary>
    internal static bool NativeGloomPair(IReadOnlyList<LayoutSegmentSource> Selected)
    {
        return Selected.Count >= 2
            && NativeSegmentCatalog.IsCompositePair(Selected[0], Selected[1])
            && Selected[0].Id.Equals("Gloom", StringComparison.Ordinal)
            && Selected[1].Id.Equals("Citadel", StringComparison.Ordinal);
    }

    /// <summary>
    /// Builds a copy of the Gloom day/night profile whose HeightFogHeight value follows the cloned
    /// fog field's world height.
    /// </summary>
    private static GloomProfileClone CreateGloomProfile(
        LayoutSegmentSource Source,
        StatusFieldGloom FogFieldValue)
    {
        DayNightProfile SourceProfile = Source.DayNightProfile
            ?? throw new InvalidOperationException(
                "PEAK's native Gloom segment has no DayNightProfile.");
        // The copy is destroyed in the catch below if any check fails, so a failed call leaves no
        // orphaned profile behind.
        DayNightProfile ProfileValue = UnityEngine.Object.Instantiate(SourceProfile);
        try
        {
            ShaderParameters[] SourceParameters = SourceProfile.globalStaticShaderFloats
                ?? throw new InvalidOperationException(
                    "PEAK's native Gloom DayNightProfile has no static shader values.");
            // Each entry is rebuilt as a new ShaderParameters, so writing the height below changes
            // only the copy's array, not the source profile's entries.
            ShaderParameters[] ValuesValue = new ShaderParameters[SourceParameters.Length];
            int HeightIndex = -1;
            for (int IndexValue = 0; IndexValue < SourceParameters.Length; IndexValue++)
            {
                ShaderParameters Source1 = SourceParameters[IndexValue]
                    ?? throw new InvalidOperationException(
                        "PEAK's native Gloom DayNightProfile has a null static shader value.");
                ValuesValue[IndexValue] = new ShaderParameters
                {
                    parameter = Source1.parameter,
                    paramValue = Source1.paramValue
                };
                // There must be exactly one HeightFogHeight entry. None throws after the loop, and
                // a second one throws right away.
                if (Source1.parameter == DayNightManager.ShaderParams.HeightFogHeight)
                {
                    if (HeightIndex >= 0)
                    {
                        throw new InvalidOperationException(
                            "PEAK's native Gloom DayNightProfile has multiple HeightFogHeight static shader values.");
                    }
                    HeightIndex = IndexValue;
                }
            }
            if (HeightIndex < 0)
            {
                throw new InvalidOperationException(
                    "PEAK's native Gloom DayNightProfile has no HeightFogHeight static shader value.");
            }
            // For example, a fog field placed at y = 1200 makes the copy's HeightFogHeight 1200,
            // whatever value the source held.
            ValuesValue[HeightIndex].paramValue = FogFieldValue.transform.position.y;
            ProfileValue.globalStaticShaderFloats = ValuesValue;
            return new GloomProfileClone(SourceProfile, ProfileValue);
        }
        catch
        {
            // Only the copy made here is destroyed. The source profile is not touched, and the
            // original exception is rethrown.
            if (ProfileValue)
            {
                UnityEngine.Object.DestroyImmediate(ProfileValue);
            }
            throw;
        }
    }

    /// <summary>
    /// Returns null for any selection that is not the native Gloom/Citadel pair. Otherwise it
    /// validates the cloned container and registers a binding for it.
    /// </summary>
    internal static GloomVoiceClone? PrepareGloomVoiceClone(
        IReadOnlyList<LayoutSegmentSource> Selected,
        Transform RootValue,
        int FirstSlotValue,
        List<GloomProfileClone> CreatedProfiles)
    {
        if (!NativeGloomPair(Selected))
        {
            return null;
        }
        // Passing true includes inactive children, so a second manager that is switched off still
        // counts and causes the call to throw.
        GloomVoiceConfuser[] Managers =
            RootValue.GetComponentsInChildren<GloomVoiceConfuser>(true);
        if (Managers.Length != 1
            || !Managers[0]
            || !TransformOwnership.Contains(RootValue, Managers[0].transform))
        {
            throw new InvalidOperationException(
                "The cloned native Gloom/Citadel container must own exactly one voice manager.");
        }
        GloomVoiceConfuser Manager = Managers[0];
        StatusFieldGloom? FogField = Manager.fogField;
        if (FogField is null
            || !FogField
            || !TransformOwnership.Contains(RootValue, FogField.transform))
        {
            throw new InvalidOperationException(
                "The cloned native Gloom/Citadel fog field ownership is invalid.");
        }
        MapRun Run = Map.CurrentRun
            ?? throw new InvalidOperationException(
                "The cloned Gloom voice manager has no preparing map run.");
        // The profile is added to the caller's list before the binding is built, so the caller can
        // still release it if registration throws.
        GloomProfileClone ProfileValue = CreateGloomProfile(Selected[0], FogField);
        CreatedProfiles.Add(ProfileValue);
        // The span covers two slots, FirstSlot and the next one, one for each segment of the pair.
        GloomVoiceClone Binding = new(
            Run.Identity,
            Manager,
            RootValue,
            ProfileValue.Value,
            FirstSlotValue,
            FirstSlotValue + 1);
        RegisterGloomVoiceClone(Binding);
        return Binding;
    }

    /// <summary>
    /// Returns the input array unchanged when it already has the requested length. Otherwise it
    /// copies the first Length entries into a new array.
    /// </summary>
    private static RavenPerch[] TrimGloomPerches(RavenPerch[] SourcePerches, int Length)
    {
        if (SourcePerches.Length == Length)
        {
            return SourcePerches;
        }
        RavenPerch[] Perches = new RavenPerch[Length];
        Array.Copy(SourcePerches, Perches, Length);
        return Perches;
    }

    /// <summary>
    /// Splits the owner's perches into three arrays: every perch, the active ones, and the active
    /// ones that may spawn voice-stealing ravens inside the boundary.
    /// </summary>
    private static (
        RavenPerch[] FullCatalog,
        RavenPerch[] AllPerches,
        RavenPerch[] ValidPerches) CollectGloomPerches(GloomVoiceClone Binding)
    {
        if (!Binding.Manager
            || !Binding.Owner
            || !Binding.Owner.gameObject.activeInHierarchy
            || !TransformOwnership.Contains(Binding.Owner, Binding.Manager.transform))
        {
            throw new InvalidOperationException(
                "The cloned native Gloom/Citadel voice manager ownership is invalid.");
        }
        // Inactive perches are included here, so the full catalog also lists perches that are
        // switched off at the moment.
        RavenPerch[] FullCatalog =
            Binding.Owner.GetComponentsInChildren<RavenPerch>(true);
        if (FullCatalog.Length == 0)
        {
            throw new InvalidOperationException(
                "The generated native Gloom/Citadel container owns no Raven perch catalog.");
        }
        // A perch is valid when its absolute world x is below the boundary. With a boundary of 40,
        // x = -25 qualifies and x = 55 does not.
        float Boundary = Binding.Manager.validPerchBoundary;
        // Both buffers are sized to the full catalog, the largest possible count, and are trimmed
        // once the loop is done.
        RavenPerch[] ActivePerches = new RavenPerch[FullCatalog.Length];
        RavenPerch[] ValidPerchesValue = new RavenPerch[FullCatalog.Length];
        int ActiveCount = 0;
        int ValidCount = 0;
        for (int IndexValue = 0; IndexValue < FullCatalog.Length; IndexValue++)
        {
            RavenPerch Perch = FullCatalog[IndexValue];
            if (!Perch || !TransformOwnership.Contains(Binding.Owner, Perch.transform))
            {
                throw new InvalidOperationException(
                    "The generated native Gloom/Citadel Raven perch ownership is invalid.");
            }
            if (Perch.gameObject.activeInHierarchy)
            {
                ActivePerches[ActiveCount++] = Perch;
                if (Perch.CanSpawnVoiceStealRavens
                    && Mathf.Abs(Perch.transform.position.x) < Boundary)
                {
                    ValidPerchesValue[ValidCount++] = Perch;
                }
            }
        }
        // At least one active perch is required, but the valid list may come out empty.
        if (ActiveCount == 0)
        {
            throw new InvalidOperationException(
                "The generated native Gloom/Citadel container owns no active Raven perches.");
        }
        return (
            FullCatalog,
            TrimGloomPerches(ActivePerches, ActiveCount),
            TrimGloomPerches(ValidPerchesValue, ValidCount));
    }

    /// <summary>
    /// Finishes the binding for one slot once the layout is published. The slots of a span share
    /// one binding, so only the first call does the work.
    /// </summary>
    internal static void CommitGloomVoiceClone(int IndexValue)
    {
        if (IndexValue < 0 || IndexValue >= Map.Slots.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(IndexValue));
        }
        GloomVoiceClone? Binding = Map.Slots[IndexValue].GloomVoice;
        // A Ready binding returns here, so committing the second slot of a span does nothing.
        if (Binding is null || Binding.Ready)
        {
            return;
        }
        MapRun? Run = Map.CurrentRun;
        if (Run is null
            || !Run.HasPublishedLayout
            || Binding.RunIdentity != Run.Identity
            || IndexValue < Binding.FirstSlot
            || IndexValue > Binding.LastSlot)
        {
            throw new InvalidOperationException(
                "The generated Gloom voice manager is not owned by the current map run and slot span.");
        }
        // Checks both slots of the span, not just IndexValue, before the manager's perch lists are
        // changed.
        Binding.RequireSlotOwnership(Map.Slots);
        (RavenPerch[] FullCatalog, RavenPerch[] AllPerches, RavenPerch[] ValidPerches) =
            CollectGloomPerches(Binding);
        // The manager's perch lists are set before Commit. If publishing throws, the binding stays
        // not Ready, and a later call gathers the perches again.
        Binding.Manager.allPerches = AllPerches;
        Binding.Manager._validPerches = ValidPerches;
        PublishGloomVoiceClone(Binding, FullCatalog);
        Binding.Commit(FullCatalog);
    }

    /// <summary>
    /// Returns the current slot's binding only when it is committed and not exited. A binding that
    /// does not match the run or its span throws instead of returning null.
    /// </summary>
    internal static GloomVoiceClone? CaptureCurrentGloomVoiceClone()
    {
        MapRun? Run = Map.CurrentRun;
        if (Run is not { HasPublishedLayout: true })
        {
            return null;
        }
        int IndexValue = Map.Index;
        if (IndexValue < 0
            || IndexValue >= Map.Slots.Length
            || Map.Slots[IndexValue].GloomVoice is not { } Binding
            || !Binding.Ready
            || Binding.ExitClaimed)
        {
            return null;
        }
        if (Binding.RunIdentity != Run.Identity
            || IndexValue < Binding.FirstSlot
            || IndexValue > Binding.LastSlot)
        {
            throw new InvalidOperationException(
                "The current Gloom voice manager is outside its published slot ownership.");
        }
        Binding.RequireSlotOwnership(Map.Slots);
        return Binding;
    }

    /// <summary>
    /// Ends a committed clone once: it dismisses its ravens and disables the manager. Bindings that
    /// are null, not Ready or already exited are ignored.
    /// </summary>
    internal static void DismissGloomVoiceClone(GloomVoiceClone? Binding)
    {
        if (Binding is null || !Binding.Ready || Binding.ExitClaimed)
        {
            return;
        }
        MapRun? Run = Map.CurrentRun;
        if (Run is null || Binding.RunIdentity != Run.Identity)
        {
            throw new InvalidOperationException(
                "A Gloom voice clone exit is outside its owning map run.");
        }
        if (!Binding.Manager
            || !Binding.Owner
            || !TransformOwnership.Contains(Binding.Owner, Binding.Manager.transform))
        {
            throw new InvalidOperationException(
                "The exiting Gloom voice manager ownership is invalid.");
        }
        // Validation happens before the claim, so a binding that fails a check stays unclaimed and
        // can be tried again.
        if (!Binding.TryClaimExit())
        {
            return;
        }
        try
        {
            Binding.Manager.DismissAllRavens();
        }
        finally
        {
            // Runs even when DismissAllRavens throws, so the claimed manager is still disabled.
            if (Binding.Manager)
            {
                Binding.Manager.enabled = false;
            }
        }
    }

    /// <summary>
    /// Dismisses a binding only when no exit deferral is held and the current index has left its
    /// span. With a span of 4–5, index 5 keeps it alive and index 6 dismisses it.
    /// </summary>
    internal static void DismissReleasedGloomVoiceClone(GloomVoiceClone? Binding)
    {
        if (Binding is null || Binding.ExitDeferred)
        {
            return;
        }
        int CurrentIndex = Map.Index;
        if (CurrentIndex >= Binding.FirstSlot && CurrentIndex <= Binding.LastSlot)
        {
            return;
        }
        DismissGloomVoiceClone(Binding);
    }

    /// <summary>
    /// Each slot of a span holds the same binding. After the first call claims the exit, the call
    /// for the other slot returns early.
    /// </summary>
    internal static void DismissAllGloomVoiceClones()
    {
        foreach (MapSlot SlotValue in Map.Slots)
        {
            DismissGloomVoiceClone(SlotValue.GloomVoice);
        }
    }

    /// <summary>
    /// Sets the shared static perch catalog only when the current slot holds this binding. For a
    /// slot the player is not on, nothing is written.
    /// </summary>
    private static void PublishGloomVoiceClone(
        GloomVoiceClone Binding,
        RavenPerch[] FullCatalog)
    {
        MapRun? Run = Map.CurrentRun;
        if (Run is not { HasPublishedLayout: true })
        {
            return;
        }
        int IndexValue = Map.Index;
        if (IndexValue < 0
            || IndexValue >= Map.Slots.Length
            || !ReferenceEquals(Map.Slots[IndexValue].GloomVoice, Binding))
        {
            return;
        }
        if (Binding.RunIdentity != Run.Identity
            || IndexValue < Binding.FirstSlot
            || IndexValue > Binding.LastSlot)
        {
            throw new InvalidOperationException(
                "The current Gloom voice manager is outside its published slot ownership.");
        }
        GloomVoiceConfuser.AllPerches = FullCatalog;
    }

    /// <summary>
    /// Restores the current slot's full catalog into the shared static field if that slot's binding
    /// has been committed.
    /// </summary>
    internal static void PublishCurrentGloomVoiceClone()
    {
        int IndexValue = Map.Index;
        if (IndexValue < 0
            || IndexValue >= Map.Slots.Length
            || Map.Slots[IndexValue].GloomVoice is not { } Binding
            || Binding.FullCatalog is not { } FullCatalog)
        {
            return;
        }
        Binding.RequireSlotOwnership(Map.Slots);
        PublishGloomVoiceClone(Binding, FullCatalog);
    }

    /// <summary>
    /// Releases every profile in the list in order. Profiles already destroyed are skipped by
    /// Release itself.
    /// </summary>
    internal static void DestroyGloomProfiles(IReadOnlyList<GloomProfileClone> Profiles)
    {
        foreach (GloomProfileClone ProfileValue in Profiles)
        {
            ProfileValue.Release();
        }
    }

    /// <summary>
    /// Decides whether native Update runs. Managers with no binding always run, and bound clones
    /// run only while the player is in their live span.
    /// </summary>
    private static bool GloomVoiceConfuserMayUpdate(GloomVoiceConfuser Value)
    {
        if (!GloomVoiceBindings.TryGetValue(Value, out GloomVoiceClone? Binding))
        {
            return true;
        }
        MapRun? Run = Map.CurrentRun;
        if (!Value
            || Run is not { HasPublishedLayout: true }
            || Binding.RunIdentity != Run.Identity
            || !Binding.Ready
            || Binding.ExitClaimed)
        {
            return false;
        }
        int IndexValue = Map.Index;
        // The bounds check comes first, so the slot array is indexed only for an index inside the
        // binding's span.
        bool CurrentManager = IndexValue >= Binding.FirstSlot
            && IndexValue <= Binding.LastSlot
            && !Map.Slots[IndexValue].Released
            && ReferenceEquals(Map.Slots[IndexValue].GloomVoice, Binding);
        if (CurrentManager)
        {
            // The host flag is seeded on the first permitted update, so it reflects host status
            // when the player first reaches the span.
            Binding.SeedHostAuthority(Session.IsHost);
        }
        return CurrentManager;
    }

    /// <summary>
    /// Bound clones skip the native Awake and OnLevelGenFinished. Their perch lists are set through
    /// CommitGloomVoiceClone instead.
    /// </summary>
    private static bool GloomVoiceCloneMayRunNativeLifecycle(GloomVoiceConfuser Value)
    {
        return !GloomVoiceBindings.TryGetValue(Value, out _);
    }

    [HarmonyPatch(typeof(RavenPerch), nameof(RavenPerch.SpawnAmbienceRaven))]
    private static class RavenPerchSpawnAmbiencePatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Prefix() => !Application.isPlaying || Session.IsHost;
    }

    [HarmonyPatch(typeof(GloomVoiceConfuser), nameof(GloomVoiceConfuser.Awake))]
    private static class GloomVoiceConfuserAwakePatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(GloomVoiceConfuser __instance)
        {
            return GloomVoiceCloneMayRunNativeLifecycle(__instance);
        }
    }

    [HarmonyPatch(typeof(GloomVoiceConfuser), nameof(GloomVoiceConfuser.OnLevelGenFinished))]
    private static class GloomVoiceConfuserFinalizerPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(GloomVoiceConfuser __instance)
        {
            return GloomVoiceCloneMayRunNativeLifecycle(__instance);
        }
    }

    [HarmonyPatch(typeof(GloomVoiceConfuser), nameof(GloomVoiceConfuser.Update))]
    private static class GloomVoiceConfuserUpdatePatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(GloomVoiceConfuser __instance)
        {
            return GloomVoiceConfuserMayUpdate(__instance);
        }

        /// <summary>
        /// Harmony runs postfixes even when the prefix skipped the original. If the manager is
        /// found disabled while on the last slot of its span, the exit is claimed so later dismiss
        /// and update calls ignore it.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(GloomVoiceConfuser __instance)
        {
            GloomVoiceConfuser Value = __instance;
            if (Value.enabled
                || !GloomVoiceBindings.TryGetValue(Value, out GloomVoiceClone? Binding))
            {
                return;
            }
            MapRun? Run = Map.CurrentRun;
            int IndexValue = Map.Index;
            // Only the span's last slot counts, so a manager disabled while on its first slot is
            // not treated as exited here.
            if (Run is not { HasPublishedLayout: true }
                || Binding.RunIdentity != Run.Identity
                || !Binding.Ready
                || IndexValue != Binding.LastSlot
                || Map.Slots[IndexValue].Released
                || !ReferenceEquals(Map.Slots[IndexValue].GloomVoice, Binding))
            {
                return;
            }
            Binding.TryClaimExit();
        }
    }
}
