/*
 * Redirects the game's ambience and biome-stinger logic to the map slot the local player currently
 * occupies, and routes stingers through the local music mixer group. Commit records a live slot as
 * the current occurrence and adopts a stinger route. Clear undoes both for a run and marks it as
 * releasing until Release. The AmbienceAudio.Start postfix captures the local player's music
 * output as a route provider. The Update patches bind per-instance mute state, swap fixture
 * references, override animator parameters and rewrite IL so that biome checks and stinger
 * thresholds consult the current slot, all through the shared static fields below.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace JALLETIX.Library;

internal static class Sounds
{
    /// <summary>
    /// These are the members of the native Update that the transpiler looks for: the biome query it
    /// replaces, and the fields whose loads mark each stinger comparison.
    /// </summary>
    private static readonly MethodInfo BiomeIsPresent =
        AccessTools.DeclaredMethod(typeof(MapHandler), nameof(MapHandler.BiomeIsPresent),
            new[] { typeof(Biome.BiomeType) });
    private static readonly FieldInfo PositionZ =
        AccessTools.DeclaredField(typeof(Vector3), nameof(Vector3.z));
    private static readonly FieldInfo BeachStingerZ =
        AccessTools.DeclaredField(typeof(AmbienceAudio), "beachStingerZ");
    private static readonly FieldInfo CalderaStingerZ =
        AccessTools.DeclaredField(typeof(AmbienceAudio), "calderaStingerZ");
    private static readonly FieldInfo PlayedCalderaOrGloom =
        AccessTools.DeclaredField(typeof(AmbienceAudio), "playedCalderaOrGloom");
    private static readonly FieldInfo KilnStingerY =
        AccessTools.DeclaredField(typeof(AmbienceAudio), "kilnStingerY");
    private static readonly FieldInfo PeakStingerZ =
        AccessTools.DeclaredField(typeof(AmbienceAudio), "peaksTingerZ");
    /// <summary>
    /// These are the replacement helpers, taken from delegates so the transpiler can emit calls to
    /// them. Each keeps the stack shape of the code it stands in for; for example, CurrentBiome
    /// takes the handler first, matching the instance call it replaces.
    /// </summary>
    private static readonly MethodInfo CurrentBiomeMethod =
        new Func<MapHandler, Biome.BiomeType, bool>(CurrentBiome).Method;
    private static readonly MethodInfo CurrentBeachStingerPositionMethod =
        new Func<Vector3, float>(CurrentBeachStingerPosition).Method;
    private static readonly MethodInfo CurrentRoleStingerThresholdMethod =
        new Func<float, Segment, float>(CurrentRoleStingerThreshold).Method;
    private static readonly MethodInfo CurrentPeakStingerPositionMethod =
        new Func<Vector3, float>(CurrentPeakStingerPosition).Method;
    private static readonly MethodInfo CurrentPeakStingerThresholdMethod =
        new Func<float, AmbienceAudio, float>(CurrentPeakStingerThreshold).Method;

    /// <summary>
    /// Occurrence of the slot last committed. When it is null, the helpers fall back to native
    /// values or suppress them.
    /// </summary>
    private static OccurrenceOwner? current;
    /// <summary>
    /// Local player's ambience as last seen in Start. It is replaced on each local Start and
    /// dropped by ReleaseScene.
    /// </summary>
    private static RouteProvider? routeProvider;
    /// <summary>
    /// Mixer group adopted for a run. It is set only once the provider's live group matched the
    /// group it captured.
    /// </summary>
    private static RunRoute? runRoute;
    /// <summary>
    /// Mute state for each AmbienceAudio instance, emptied by Clear.
    /// </summary>
    private static readonly Dictionary<AmbienceAudio, NativeAudioBinding> bindings = new();
    /// <summary>
    /// Identity of a run that was cleared but not yet released. While it is nonzero and no
    /// occurrence is current, native biome and stinger behavior stays suppressed.
    /// </summary>
    private static long releasingRunIdentity;

    /// <summary>
    /// Snapshot of one slot taken at Commit. The constructor resolves the Volcano and Citadel
    /// fixtures up front, so a slot lacking them throws before it can become current.
    /// </summary>
    private sealed class OccurrenceOwner
    {
        internal OccurrenceOwner(MapRun Run, MapSlot Slot)
        {
            RunIdentity = Run.Identity;
            SlotIndex = Slot.Index;
            Source = Slot.Source;
            Frame = Slot.Frame;
            // Only peak-attached slots get an exit pose; for other slots it stays null and the
            // Peak helpers use native z.
            if (Slot.PeakAttachment)
                PeakExitPose = PlacementPlan.PlacedPeakExitPose(Slot);
            Volcano = FindVolcano(Slot);
            Citadel = FindCitadel(Slot);
        }

        internal long RunIdentity { get; }
        internal int SlotIndex { get; }
        internal LayoutSegmentSource Source { get; }
        internal PlacementFrame Frame { get; }
        internal Pose? PeakExitPose { get; }
        internal GameObject? Volcano { get; }
        internal CitadelAmbience? Citadel { get; }
    }

    /// <summary>
    /// Mutes the ambience's volume-layer AudioSources while the occupied slot is an authored custom
    /// segment. It remembers each source's mute flag from when the binding was built so the flag
    /// can be put back.
    /// </summary>
    private sealed class NativeAudioBinding
        {
            private readonly AudioSource[] Sources;
            private readonly bool[] OriginalMute;

            internal NativeAudioBinding(AmbienceAudio Ambience, OccurrenceOwner Owner)
            {
                RunIdentity = Owner.RunIdentity;
                SlotIndex = Owner.SlotIndex;
                List<AudioSource> audioSources = new();
                Animator? animator = Ambience.ambienceVolumes;
                if (animator)
                {
                    foreach (AudioSource source in animator!.GetComponentsInChildren<AudioSource>(true))
                    {
                        // Skips the main music, the stinger source and anything under the voice
                        // transform, so only layered ambience gets muted.
                        if (source && source != Ambience.mainMusic &&
                            source != Ambience.stingerSource &&
                            (!Ambience.voice || !TransformOwnership.Contains(Ambience.voice, source.transform)))
                            audioSources.Add(source);
                    }
                }
                Sources = audioSources.ToArray();
                OriginalMute = new bool[Sources.Length];
                for (int i = 0; i < Sources.Length; i++)
                    OriginalMute[i] = Sources[i].mute;
                // Muted starts false, so SetMuted(false) changes nothing here; only an authored
                // custom source mutes at construction.
                bool Muted = Owner.Source is CustomLayoutSegmentSource
                {
                    Behavior: JalletixBiomeBehavior.Authored
                };
                SetMuted(Muted);
            }

            internal long RunIdentity { get; }
            internal int SlotIndex { get; private set; }
            private bool Muted { get; set; }

            internal void MoveTo(OccurrenceOwner Owner)
            {
                // A binding stays tied to one run; the Update prefix rebuilds a binding rather
                // than moving it across runs.
                if (Owner.RunIdentity != RunIdentity)
                    throw new InvalidOperationException("A PEAK ambience binding cannot move between map runs.");
                SlotIndex = Owner.SlotIndex;
                bool Muted = Owner.Source is CustomLayoutSegmentSource
                {
                    Behavior: JalletixBiomeBehavior.Authored
                };
                SetMuted(Muted);
            }

            internal void Restore()
            {
                SetMuted(false);
            }

            /// <summary>
            /// Repeat calls with the same value do nothing, and destroyed sources are skipped.
            /// Unmuting resets only sources that are still muted back to their recorded flag, so a
            /// source unmuted elsewhere in the meantime stays unmuted.
            /// </summary>
            private void SetMuted(bool Value)
            {
                if (Muted == Value)
                    return;
                for (int i = 0; i < Sources.Length; i++)
                {
                    AudioSource source = Sources[i];
                    if (!source)
                        continue;
                    if (Value)
                        source.mute = true;
                    else if (source.mute)
                        source.mute = OriginalMute[i];
                }
                Muted = Value;
            }
        }

    /// <summary>
    /// Local player's ambience captured at Start, together with the mixer group its main music used
    /// at that moment; AdoptRoute compares this group with the live one.
    /// </summary>
    private sealed class RouteProvider(
        int SceneHandle,
        AmbienceAudio Ambience,
        Character Character,
        AudioMixerGroup? Group)
    {
        internal int SceneHandle { get; } = SceneHandle;
        internal AmbienceAudio Ambience { get; } = Ambience;
        internal Character Character { get; } = Character;
        internal AudioMixerGroup? Group { get; } = Group;
    }

    /// <summary>
    /// Mixer group bound to one run in one scene.
    /// </summary>
    private sealed class RunRoute(
        long RunIdentity,
        int SceneHandle,
        AudioMixerGroup Group)
    {
        internal long RunIdentity { get; } = RunIdentity;
        internal int SceneHandle { get; } = SceneHandle;
        internal AudioMixerGroup Group { get; } = Group;
    }

    /// <summary>
    /// Yields the adopted group only while its run is still the published active run in the same
    /// scene and the group object still exists; otherwise it gives null and false.
    /// </summary>
    internal static bool TryGetStingerRoute(out AudioMixerGroup? group)
    {
        RunRoute? route = runRoute;
        if (route != null && route.Group && Map.TryGetPublishedRun(out MapRun publishedRun) &&
            publishedRun.Active && publishedRun.Identity == route.RunIdentity &&
            publishedRun.SceneHandle == route.SceneHandle)
        {
            group = route.Group;
            return true;
        }
        group = null;
        return false;
    }

    /// <summary>
    /// Forgets the provider when its scene goes away; runRoute is left for Clear.
    /// </summary>
    internal static void ReleaseScene(int sceneHandle)
    {
        if (routeProvider?.SceneHandle == sceneHandle)
            routeProvider = null;
    }

    /// <summary>
    /// Start postfix: a capture failure during an active run becomes a run abort instead of
    /// surfacing from Start.
    /// </summary>
    [HarmonyPatch(typeof(AmbienceAudio), nameof(AmbienceAudio.Start))]
    private static class AmbienceStartPatch
    {
        [HarmonyPostfix]
        private static void Postfix(AmbienceAudio __instance)
        {
            try
            {
                CaptureRouteProvider(__instance);
            }
            catch (Exception routeEx)
            {
                // With no active published run, the failure is rethrown unchanged. Otherwise the
                // stinger route is cleared and the run's lazy generation is aborted with the
                // error. If the abort succeeds, the exception goes no further.
                if (!Map.TryGetPublishedRun(out MapRun abortingRun) || !abortingRun.Active)
                    throw;
                try { AuthoringRuntime.ClearStingerRoute(); }
                catch (Exception cleanupEx)
                {
                    // A cleanup failure is folded into the error handed to the abort rather than
                    // thrown here.
                    routeEx = new AggregateException(
                        "Biome stinger route adoption and cleanup both failed.",
                        routeEx, cleanupEx);
                }
                try
                {
                    LazySlotGenerator.AbortLazyGeneration(
                        Map.Index, "Biome stinger route adoption failed", routeEx);
                }
                catch (Exception abortEx)
                {
                    throw new AggregateException(
                        "Biome stinger route adoption and run abort both failed.",
                        routeEx, abortEx);
                }
            }
        }
    }

    /// <summary>
    /// Only the local player's own AmbienceAudio becomes the provider. If a published active run is
    /// already in that scene, the route is adopted at once; otherwise Commit adopts it later.
    /// </summary>
    private static void CaptureRouteProvider(AmbienceAudio instance)
    {
        if (!instance)
            return;
        Character character = instance.character;
        if (!character || !character.IsLocal || character != Character.localCharacter)
            return;
        AudioSource source = instance.mainMusic;
        // The group is null when there is no main music; AdoptRoute then treats the route as
        // changed and aborts.
        RouteProvider provider = new(
            (int)character.gameObject.scene.handle,
            instance,
            character,
            source ? source.outputAudioMixerGroup : null);
        routeProvider = provider;
        if (Map.TryGetPublishedRun(out MapRun publishedRun) && publishedRun.Active &&
            publishedRun.SceneHandle == provider.SceneHandle)
            AdoptRoute(publishedRun);
    }

    /// <summary>
    /// If a route already exists, it must belong to this run and scene. A current provider whose
    /// captured or live group no longer equals the route group aborts the run; otherwise the stored
    /// group is re-adopted. With no route yet, a current provider whose live group still equals its
    /// captured one creates the route.
    /// </summary>
    private static void AdoptRoute(MapRun run)
    {
        if (!run.Active)
            return;
        if (runRoute != null && (runRoute.RunIdentity != run.Identity || runRoute.SceneHandle != run.SceneHandle))
            throw new InvalidOperationException("A PEAK music route is still owned by another map run.");

        RouteProvider? provider = routeProvider;
        if (runRoute != null)
        {
            if (provider != null && provider.SceneHandle == run.SceneHandle &&
                ProviderCurrent(provider, run))
            {
                AudioMixerGroup? providerGroup = ProviderGroup(provider);
                AudioMixerGroup? originalGroup = provider.Group;
                // Both the group captured at Start and the live group must equal the route's
                // group; a missing or destroyed group counts as a change.
                if (originalGroup == null || !originalGroup || !providerGroup ||
                    originalGroup != runRoute.Group || providerGroup != runRoute.Group)
                {
                    AbortChangedRoute(run, provider);
                    return;
                }
            }
            if (runRoute.Group)
                AuthoringRuntime.AdoptStingerRoute(runRoute.Group);
            return;
        }

        // Without a current provider for this run's scene, adoption waits for the next Start or
        // Commit.
        if (provider == null || provider.SceneHandle != run.SceneHandle || !ProviderCurrent(provider, run))
            return;
        AudioMixerGroup? replacementGroup = ProviderGroup(provider);
        AudioMixerGroup? capturedGroup = provider.Group;
        if (capturedGroup == null || !capturedGroup || !replacementGroup || replacementGroup != capturedGroup)
        {
            AbortChangedRoute(run, provider);
            return;
        }
        runRoute = new RunRoute(run.Identity, run.SceneHandle, replacementGroup);
        AuthoringRuntime.AdoptStingerRoute(replacementGroup);
    }

    /// <summary>
    /// Live group of the provider's main music, or null when that source is gone.
    /// </summary>
    private static AudioMixerGroup? ProviderGroup(RouteProvider provider)
    {
        AudioSource? source = provider.Ambience.mainMusic;
        return source ? source.outputAudioMixerGroup : null;
    }

    /// <summary>
    /// True only while this provider is still the stored one, its ambience and local character are
    /// alive in the captured scene, and run is the same published active object in that scene.
    /// </summary>
    private static bool ProviderCurrent(RouteProvider provider, MapRun run)
    {
        return ReferenceEquals(routeProvider, provider) &&
            provider.Ambience &&
            provider.Character &&
            provider.Character.IsLocal &&
            provider.Character == Character.localCharacter &&
            provider.Character.gameObject.scene.handle == (SceneHandle)provider.SceneHandle &&
            Map.TryGetPublishedRun(out MapRun publishedRun) &&
            ReferenceEquals(publishedRun, run) &&
            publishedRun.Identity == run.Identity &&
            publishedRun.Active &&
            publishedRun.SceneHandle == provider.SceneHandle;
    }

    /// <summary>
    /// Clears the stinger route in every case, but aborts generation only if the provider is still
    /// current after clearing.
    /// </summary>
    private static void AbortChangedRoute(MapRun run, RouteProvider provider)
    {
        AuthoringRuntime.ClearStingerRoute();
        if (!ProviderCurrent(provider, run))
            return;
        LazySlotGenerator.AbortLazyGeneration(
            Map.Index,
            "The local PEAK music output changed",
            null);
    }


    /// <summary>
    /// Stands in for MapHandler.BiomeIsPresent inside Update. With an occurrence, it matches only
    /// the current slot's resolved native biome, and an unresolvable source matches none. With no
    /// occurrence, the native answer is used only when no run is releasing and no layout is
    /// published; otherwise it returns false.
    /// </summary>
    private static bool CurrentBiome(MapHandler handler, Biome.BiomeType biome)
    {
        if (current != null)
        {
            NativeCompatibility? compatibility = LayoutSegmentBehavior.Resolve(current.Source);
            return compatibility.HasValue && compatibility.Value.Biome == biome;
        }

        return releasingRunIdentity == 0 &&
            !Map.HasPublishedLayout &&
            handler.BiomeIsPresent(biome);
    }

    /// <summary>
    /// Measures the Beach stinger position in the current slot's placement frame, so the native
    /// threshold applies relative to the placed segment. With nothing current, it uses raw world z.
    /// </summary>
    private static float CurrentBeachStingerPosition(Vector3 Position)
    {
        if (current == null)
            return Position.z;
        return current.Frame.InversePoint(Position).z;
    }

    /// <summary>
    /// Keeps the native threshold only when the current slot resolves to the given role. Any other
    /// slot yields positive infinity, and so does a release or a published layout when no
    /// occurrence is current. In the Caldera comparison, which branches on
    /// less-or-equal-or-unordered, infinity makes that branch taken for every finite position.
    /// </summary>
    private static float CurrentRoleStingerThreshold(float NativeThreshold, Segment Role)
    {
        if (current == null)
        {
            if (releasingRunIdentity != 0 || Map.HasPublishedLayout)
                return float.PositiveInfinity;
            return NativeThreshold;
        }
        NativeCompatibility? compatibility = LayoutSegmentBehavior.Resolve(current.Source);
        return compatibility.HasValue && compatibility.Value.Role == Role
            ? NativeThreshold
            : float.PositiveInfinity;
    }

    /// <summary>
    /// Progress along the peak exit direction, taken as the dot product of position with the exit
    /// pose's forward vector. For example, an exit at (0,0,100) facing +z and a player at (5,0,120)
    /// give 120 here against a threshold of 100.
    /// </summary>
    private static float CurrentPeakStingerPosition(Vector3 position)
    {
        Pose? projected = current?.PeakExitPose;
        return projected.HasValue
            ? Vector3.Dot(position, projected.Value.rotation * Vector3.forward)
            : position.z;
    }

    /// <summary>
    /// Pairs with CurrentPeakStingerPosition: the threshold is the exit point's own progress along
    /// its forward vector, so the comparison happens along the exit direction rather than world z.
    /// It returns positive infinity while the Citadel animator flag is on. It also does so when an
    /// occurrence lacks an exit pose, or during a release or published layout. The native value is
    /// used only when none of these holds.
    /// </summary>
    private static float CurrentPeakStingerThreshold(
        float nativePeakStingerZ,
        AmbienceAudio instance)
    {
        Pose? projected = current?.PeakExitPose;
        if (projected.HasValue)
        {
            Pose pose = projected.Value;
            Animator? ambience = instance.ambienceVolumes;
            if (ambience && ambience.GetBool(instance.ANIM_CITADEL))
                return float.PositiveInfinity;
            Vector3 direction = pose.rotation * Vector3.forward;
            return Vector3.Dot(pose.position, direction);
        }
        if (current != null || releasingRunIdentity != 0 || Map.HasPublishedLayout)
            return float.PositiveInfinity;
        return nativePeakStingerZ;
    }

    /// <summary>
    /// Recommitting the same slot only re-adopts the route. The OccurrenceOwner is built before
    /// assignment, so a fixture lookup that throws leaves the previous occurrence current.
    /// </summary>
    internal static void Commit(MapRun run, int slotIndex)
    {
        if (!run.Active || slotIndex < 0 || slotIndex >= run.Slots.Length)
            throw new InvalidOperationException("A sound occurrence requires an active map slot.");
        MapSlot slot = run.Slots[slotIndex];
        if (slot.Released || slot.Index != slotIndex)
            throw new InvalidOperationException("A sound occurrence requires its live indexed map slot.");
        if (current != null && current.RunIdentity == run.Identity &&
            current.SlotIndex == slotIndex)
        {
            AdoptRoute(run);
            return;
        }
        current = new OccurrenceOwner(run, slot);
        AdoptRoute(run);
    }

    /// <summary>
    /// Does nothing if run owns neither the ambience nor the route. For owned ambience, each live
    /// instance has its mutes restored and fixtures cleared, destroyed keys are dropped with the
    /// rest, and the run is marked releasing. The stinger route is then cleared, and runRoute is
    /// dropped even if that call throws.
    /// </summary>
    internal static void Clear(MapRun run)
    {
        bool ownsAmbience = current != null && current.RunIdentity == run.Identity;
        bool ownsRoute = runRoute?.RunIdentity == run.Identity;
        if (!ownsAmbience && !ownsRoute)
            return;
        if (ownsAmbience)
        {
            foreach (KeyValuePair<AmbienceAudio, NativeAudioBinding> entry in bindings)
            {
                if (entry.Key)
                {
                    entry.Value.Restore();
                    BindFixtures(entry.Key, null, null);
                }
            }
            bindings.Clear();
            current = null;
            releasingRunIdentity = run.Identity;
        }
        try
        {
            AuthoringRuntime.ClearStingerRoute();
        }
        finally
        {
            if (ownsRoute)
                runRoute = null;
        }
    }

    /// <summary>
    /// Ends the releasing state only for the run that Clear marked; a call for any other run is
    /// ignored.
    /// </summary>
    internal static void Release(MapRun run)
    {
        if (releasingRunIdentity == run.Identity)
            releasingRunIdentity = 0;
    }

    /// <summary>
    /// Height fed to the ambience animator: 300 for Alpine, 500 for Caldera up to enum value 6, and
    /// 0 otherwise. A null role is read as the enum's zero value.
    /// </summary>
    private static float HeightFor(Segment? role)
    {
        return role.GetValueOrDefault() switch
        {
            Segment.Alpine => 300f,
            >= Segment.Caldera and <= (Segment)6 => 500f,
            _ => 0f
        };
    }

    /// <summary>
    /// Applies only to native Caldera or Kiln slots in the Volcano biome. From each occurrence slot
    /// with a campfire surface, it walks up to the direct child of the slot container, which must
    /// be named VolcanoModel. Exactly one such slot may exist: a second hit throws even if it
    /// reaches the same object, and so does finding none.
    /// </summary>
    private static GameObject? FindVolcano(MapSlot Slot)
    {
        LayoutSegmentSource source = Slot.Source;
        if (source is not INativeLayoutSegmentSource
            {
                NativeRole: Segment.Caldera or Segment.TheKiln,
                NativeBiome: Biome.BiomeType.Volcano
            })
            return null;
        GameObject? model = null;
        foreach (MapSlot occurrenceSlot in Slot.Occurrence.Slots)
        {
            if (occurrenceSlot.NativeCampfireSurface is not { } support)
                continue;
            Transform? owner = support.Source.transform;
            while (owner.parent && owner.parent != Slot.Container)
                owner = owner.parent;
            if (owner.parent != Slot.Container || owner.name != "VolcanoModel" || model)
                throw new InvalidOperationException(
                    "A Volcano sound occurrence requires one exact VolcanoModel fixture.");
            model = owner.gameObject;
        }
        if (!model)
            throw new InvalidOperationException(
                "A Volcano sound occurrence requires one exact VolcanoModel fixture.");
        return model;
    }

    /// <summary>
    /// Applies only to the native ordinary segment with Id Citadel in the Kiln role. Its container
    /// must hold exactly one CitadelAmbience, counting inactive ones.
    /// </summary>
    private static CitadelAmbience? FindCitadel(MapSlot Slot)
    {
        LayoutSegmentSource source = Slot.Source;
        if (source is not NativeOrdinarySegmentSource ordinary || source.Id != "Citadel" ||
            ordinary.NativeRole != Segment.TheKiln)
            return null;
        CitadelAmbience[] fixtures =
            Slot.Container.GetComponentsInChildren<CitadelAmbience>(true);
        if (fixtures.Length != 1)
            throw new InvalidOperationException(
                "A Citadel sound occurrence requires one exact CitadelAmbience fixture.");
        return fixtures[0];
    }

    /// <summary>
    /// Points the native ambience at the given fixtures and resets its volcano flag, both timers
    /// and the Volcano and Citadel animator flags, so no state carries over from the previous slot.
    /// Desert is cleared only when both fixtures are null; while an occurrence is current, the
    /// Update postfix sets it after the native Update anyway.
    /// </summary>
    private static void BindFixtures(
        AmbienceAudio instance,
        GameObject? volcano,
        CitadelAmbience? citadel)
    {
        instance._volcanoObj = volcano;
        instance._citadelAmbience = citadel;
        instance.volcano = false;
        instance._volcanoTime = 0f;
        instance._citadelTime = 0f;
        Animator? ambience = instance.ambienceVolumes;
        if (ambience)
        {
            ambience.SetBool(instance.ANIM_VOLCANO, false);
            ambience.SetBool(instance.ANIM_CITADEL, false);
            if (volcano is null && citadel is null)
                ambience.SetBool(instance.ANIM_DESERT, false);
        }
        AudioReverbZone? reverb = instance.reverb;
        if (reverb)
            reverb!.enabled = true;
    }

    /// <summary>
    /// The prefix binds the instance to the current occurrence, the transpiler sends biome and
    /// stinger checks to the helpers above, and the postfix overrides desert and height after
    /// native code has set them.
    /// </summary>
    [HarmonyPatch(typeof(AmbienceAudio), nameof(AmbienceAudio.Update))]
    private static class AmbiencePatch
    {
        [HarmonyPrefix]
        private static void Prefix(AmbienceAudio __instance)
        {
            OccurrenceOwner? owner = current;
            if (owner == null)
            {
                // During a release with no occurrence, this keeps the native Update from using the
                // cleared run's fixtures.
                if (releasingRunIdentity != 0)
                {
                    __instance._volcanoObj = null;
                    __instance._citadelAmbience = null;
                }
                return;
            }

            if (bindings.TryGetValue(__instance, out NativeAudioBinding? binding))
            {
                // There are three cases. A binding from another run is restored and rebuilt, and a
                // binding for another slot of the same run is moved; both fall through to
                // BindFixtures for a reset. The same slot only has its fixture references
                // reapplied, leaving timers untouched.
                bool SameOccurrence = binding.RunIdentity == owner.RunIdentity &&
                    binding.SlotIndex == owner.SlotIndex;
                if (binding.RunIdentity != owner.RunIdentity)
                {
                    binding.Restore();
                    bindings.Remove(__instance);
                    binding = new NativeAudioBinding(__instance, owner);
                    bindings.Add(__instance, binding);
                }
                else if (!SameOccurrence)
                    binding.MoveTo(owner);
                if (SameOccurrence)
                {
                    __instance._volcanoObj = owner.Volcano;
                    __instance._citadelAmbience = owner.Citadel;
                    return;
                }
            }
            else
            {
                binding = new NativeAudioBinding(__instance, owner);
                bindings.Add(__instance, binding);
            }

            BindFixtures(__instance, owner.Volcano, owner.Citadel);
        }

        [HarmonyPostfix]
        private static void Postfix(AmbienceAudio __instance)
        {
            OccurrenceOwner? owner = current;
            if (owner == null)
                return;
            Animator? animator = __instance.ambienceVolumes;
            if (!animator)
                return;
            // An unresolvable source turns desert off and passes a null role to HeightFor.
            NativeCompatibility? compatibility = LayoutSegmentBehavior.Resolve(owner.Source);
            animator!.SetBool(__instance.ANIM_DESERT,
                compatibility.HasValue && compatibility.Value.Biome == Biome.BiomeType.Desert);
            animator.SetFloat(__instance.ANIM_HEIGHT,
                HeightFor(compatibility?.Role));
        }

        /// <summary>
        /// Rewrites Update's IL in place, then checks match counts so that IL which no longer fits
        /// throws at patch time instead of being left partly patched.
        /// </summary>
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> Values = new(instructions);
            int BiomePatches = 0;
            int BeachPatches = 0;
            int CalderaPatches = 0;
            int KilnPatches = 0;
            int PeakPatches = 0;
            for (int i = 0; i < Values.Count; i++)
            {
                CodeInstruction Instruction = Values[i];
                // The static CurrentBiome takes the handler as its first argument, so swapping
                // opcode and operand keeps the stack valid.
                if (Instruction.Calls(BiomeIsPresent))
                {
                    Instruction.opcode = OpCodes.Call;
                    Instruction.operand = CurrentBiomeMethod;
                    BiomePatches++;
                }
                else if (Instruction.LoadsField(BeachStingerZ))
                {
                    // The Beach comparison must read position.z, then this, then the threshold
                    // field. The z load becomes a call taking the Vector3 already on the stack,
                    // and the loaded threshold is passed with the Beach role to
                    // CurrentRoleStingerThreshold. Each ++i steps past an inserted instruction so
                    // the loop never revisits it.
                    if (i < 2 || !Values[i - 2].LoadsField(PositionZ) ||
                        Values[i - 1].opcode != OpCodes.Ldarg_0)
                        throw new MissingFieldException(
                            "AmbienceAudio.Update's paired Beach position and stinger threshold were not found.");
                    Values[i - 2].opcode = OpCodes.Call;
                    Values[i - 2].operand = CurrentBeachStingerPositionMethod;
                    Values.Insert(++i, new CodeInstruction(OpCodes.Ldc_I4, (int)Segment.Beach));
                    Values.Insert(++i, new CodeInstruction(OpCodes.Call, CurrentRoleStingerThresholdMethod));
                    BeachPatches++;
                }
                else if (Instruction.LoadsField(CalderaStingerZ))
                {
                    // Only the caldera load feeding the ble.un that guards playedCalderaOrGloom is
                    // wrapped; other loads of the field stay native.
                    if (i + 3 < Values.Count &&
                        (Values[i + 1].opcode == OpCodes.Ble_Un ||
                         Values[i + 1].opcode == OpCodes.Ble_Un_S) &&
                        Values[i + 2].opcode == OpCodes.Ldarg_0 &&
                        Values[i + 3].LoadsField(PlayedCalderaOrGloom))
                    {
                        Values.Insert(++i, new CodeInstruction(OpCodes.Ldc_I4, (int)Segment.Caldera));
                        Values.Insert(++i, new CodeInstruction(OpCodes.Call, CurrentRoleStingerThresholdMethod));
                        CalderaPatches++;
                    }
                }
                else if (Instruction.LoadsField(KilnStingerY))
                {
                    // Every load of the Kiln threshold is wrapped without a pattern check; the
                    // count check later demands exactly one.
                    Values.Insert(++i, new CodeInstruction(OpCodes.Ldc_I4, (int)Segment.TheKiln));
                    Values.Insert(++i, new CodeInstruction(OpCodes.Call, CurrentRoleStingerThresholdMethod));
                    KilnPatches++;
                }
                else if (Instruction.LoadsField(PeakStingerZ))
                {
                    // Same shape as Beach, but the threshold helper also needs the instance, so
                    // ldarg.0 is pushed before the call.
                    if (i < 2 || !Values[i - 2].LoadsField(PositionZ) ||
                        Values[i - 1].opcode != OpCodes.Ldarg_0)
                        throw new MissingFieldException(
                            "AmbienceAudio.Update's paired Peak position and stinger threshold were not found.");
                    Values[i - 2].opcode = OpCodes.Call;
                    Values[i - 2].operand = CurrentPeakStingerPositionMethod;
                    Values.Insert(++i, new CodeInstruction(OpCodes.Ldarg_0));
                    Values.Insert(++i, new CodeInstruction(OpCodes.Call, CurrentPeakStingerThresholdMethod));
                    PeakPatches++;
                }
            }
            // Biome calls may be replaced any number of times but at least once. Each stinger must
            // match exactly once, and Peak reports none and several as different errors.
            if (BiomePatches == 0)
                throw new MissingMethodException(
                    "AmbienceAudio.Update biome routing was not found.");
            if (BeachPatches != 1 || CalderaPatches != 1 || KilnPatches != 1)
                throw new MissingFieldException(
                    $"AmbienceAudio.Update projected {BeachPatches} Beach, {CalderaPatches} Caldera, " +
                    $"and {KilnPatches} Kiln stinger thresholds; expected 1 each.");
            if (PeakPatches == 0)
                throw new MissingFieldException(
                    "AmbienceAudio.Update's Peak stinger threshold was not found.");
            if (PeakPatches != 1)
                throw new AmbiguousMatchException(
                    "AmbienceAudio.Update's Peak stinger threshold was ambiguous.");
            return Values;
        }
    }
}
