/*
 * Captures one fluid resolver from a biome template into a sealed contract. Capture runs the
 * authoring checks, then the private constructor records bindings relative to the template,
 * resolved settings, fingerprinted decoration prefabs and a byte snapshot of the scalar settings.
 * Validate and ValidateBindings later recompute the same data from the live source and throw if
 * anything changed after sealing. Resolve maps every binding onto a runtime copy under RuntimeRoot
 * and passes the result to NativeFlowRuntime.Create, reusing an existing runtime for the same
 * source. WriteManifest writes the captured state in a fixed order, and the nested FlowPrefab runs
 * the same capture, check and write cycle for each decoration prefab.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace JALLETIX.Library {
/// <summary>
/// Capture is the only path shown that builds an instance: it runs the validation and then calls
/// the private constructor.
/// </summary>
internal sealed class NativeFlowContract {
    private readonly ComponentBinding<JALLETIXNativeResolver> Component;
    private readonly JalletixNativeFlowSettings Settings;
    /// <summary>
    /// Byte snapshot from EncodeScalars taken at construction. MatchesMetadata re-encodes the live
    /// source and compares the bytes one by one, and WriteManifest writes it with a length prefix.
    /// </summary>
    private readonly byte[] Scalars;
    /// <summary>
    /// Bindings to the waterfall ray anchors. Each is null when the resolved settings had no such
    /// transform.
    /// </summary>
    private readonly TransformBinding RayStart, RayEnd, Endpoint;
    private readonly ComponentBinding<MeshRenderer> Surface;
    /// <summary>
    /// Hash of the surface renderer's graph relative to Template, or null when there is no
    /// SurfaceRenderer. ValidateBindings recomputes it and compares.
    /// </summary>
    private readonly byte[] SurfaceFingerprint;
    /// <summary>
    /// Captured decoration prefabs. Each is null when its output was disabled or had no payload
    /// after settings resolution.
    /// </summary>
    private readonly FlowPrefab EndRock, Splash, AlongSpline;
    /// <summary>
    /// Holds one entry per DetailsAlongSpline element, or is null when details are off.
    /// WriteManifest writes null and an empty array differently.
    /// </summary>
    private readonly FlowPrefab[] Details;
    private readonly FluidDefinitionContract Fluid;
    /// <summary>
    /// AuthoredSurfaces and SurfaceSlots are parallel arrays: index S pairs a renderer binding with
    /// the slot copied from Source.SurfaceSlots[S].
    /// </summary>
    private readonly ComponentBinding<MeshRenderer>[] AuthoredSurfaces;
    private readonly int[] SurfaceSlots;
    /// <summary>
    /// ContactFrames and ContactRegions are parallel arrays. Resolve pairs each resolved frame with
    /// the region stored at the same index.
    /// </summary>
    private readonly TransformBinding[] ContactFrames;
    private readonly JalletixZoneVolume[] ContactRegions;
    private readonly ComponentBinding<Collider>[] ContactProxies;
    private readonly ObjectBinding Emitter;
    /// <summary>
    /// Set only for a Simulated Spline source with generated surface textures. When present, its
    /// Material replaces the settings material and MaterialMode reports Custom.
    /// </summary>
    internal readonly SurfaceTextureAuthoringContract SurfaceTextures;

    private NativeFlowContract(Transform Template, JALLETIXNativeResolver Source,
        FluidDefinitionContract Fluid, SurfaceTextureAuthoringContract SurfaceTextures,
        BiomeId BiomeId) {
        // Template is assigned before any binding is created and before NewPrefab runs, because
        // both read it.
        this.Template = Template;
        CoverDelaySeconds = Source.Transition.CoverDelaySeconds;
        this.SurfaceTextures = SurfaceTextures;
        this.BiomeId = BiomeId;
        Component = ComponentBinding<JALLETIXNativeResolver>.Create(
            Template, Source);
        // Walks from the source up to Template and rejects any inactive GameObject on the way,
        // including the source's own object. Template itself is not checked.
        for (Transform Owner = Source.transform; Owner != Template;
            Owner = Owner.parent) {
            if (!Owner.gameObject.activeSelf) {
                throw new ArgumentException(
                    "A flow source must be active under its template.");
            }
        }
        this.Fluid = Fluid;
        Kind = Source.Kind;
        Form = Source.Form;
        Profile = Source.SourceProfile;
        InitiallyEnabled = Source.InitiallyEnabled;
        ContactMode = Source.ContactMode;
        // Behavior comes from the Custom Fluid definition when there is one. Otherwise Water kind
        // maps to Water and every other kind to Lava. It must be set before the NewPrefab calls
        // below, which read it.
        Behavior = Fluid?.Behavior ?? (Kind == JALLETIXNativeResolverKind.Water ?
            JalletixFluidBehavior.Water : JalletixFluidBehavior.Lava);
        Volume = Source.Volume;
        // Heat values also prefer the fluid definition over the resolver's own lava fields.
        HeatRate = Fluid?.HeatRate ?? Source.LavaHeatRate;
        Heat = Fluid?.Heat ?? Source.LavaHeat;
        IsKiln = Fluid?.IsKiln ?? Source.LavaIsKiln;
        // Source-form settings go through ResolveSettings. A Zone-form resolver keeps only a
        // material: the fluid definition's Zone material, or without a definition the resolver's
        // generated surface material.
        Settings = Form == JalletixNativeResolverForm.Source ?
            ResolveSettings(Source, Fluid) : new JalletixNativeFlowSettings {
            Material = Fluid == null ?
                Source.GeneratedSurfaceMaterial : Fluid.ZoneMaterial
        };
        // Surface textures take priority over any material chosen above.
        if (SurfaceTextures != null) Settings.Material = SurfaceTextures.Material;
        // Disabled outputs drop their payloads, so no prefab or SFX is captured for them.
        // MatchesMetadata likewise compares a payload only while its output is enabled.
        if (!Settings.GenerateSplash) Settings.Splash = null;
        if (!Settings.GenerateAlongSpline) Settings.SpawnAlongSpline = null;
        if (!Settings.GenerateDetails) Settings.DetailsAlongSpline = null;
        if (!Settings.EnablePusher) Settings.PusherSfx = null;
        // The details array is cloned so the captured settings do not hold the same array instance
        // as the source settings. Each element then becomes a FlowPrefab.
        if (Settings.GenerateDetails && Settings.DetailsAlongSpline != null) {
            Settings.DetailsAlongSpline =
                (GameObject[])Settings.DetailsAlongSpline.Clone();
            Details = new FlowPrefab[Settings.DetailsAlongSpline.Length];
            for (int Index = 0; Index < Details.Length; Index++) {
                Details[Index] = NewPrefab(
                    Settings.DetailsAlongSpline[Index]);
            }
        }
        // EndRock is captured whenever it is set. ResolveSettings has already cleared it when
        // LandingModel resolved to None.
        if (Settings.EndRock) EndRock = NewPrefab(Settings.EndRock);
        if (Settings.GenerateSplash && Settings.Splash) {
            Splash = NewPrefab(Settings.Splash);
        }
        if (Settings.GenerateAlongSpline && Settings.SpawnAlongSpline) {
            AlongSpline = NewPrefab(Settings.SpawnAlongSpline);
        }
        // Anchors are bound relative to Template. For Ray Waterfall sources, Capture has already
        // checked that they sit under the source.
        if (Settings.RayStart) {
            RayStart = TransformBinding.Create(Template, Settings.RayStart);
        }
        if (Settings.RayEnd) {
            RayEnd = TransformBinding.Create(Template, Settings.RayEnd);
        }
        if (Settings.Endpoint) {
            Endpoint = TransformBinding.Create(Template, Settings.Endpoint);
        }
        // The surface renderer is both bound and fingerprinted. The hash receives empty
        // particle-system lists.
        if (Source.SurfaceRenderer) {
            Surface = ComponentBinding<MeshRenderer>.Create(
                Template, Source.SurfaceRenderer);
            SurfaceFingerprint =
                VisualFingerprintWriter.HashParticleGraph(
                    Source.SurfaceRenderer.transform, Template,
                    Array.Empty<ParticleSystem>(),
                    Array.Empty<ParticleSystem>());
        }
        // Scalars are encoded from the live source here so MatchesMetadata has a baseline to
        // compare against.
        Scalars = EncodeScalars(Source);
        // The array is sized from SurfaceRenderers while slots are read from SurfaceSlots at the
        // same index. Capture calls ValidateContactArrays before this runs.
        AuthoredSurfaces =
            new ComponentBinding<MeshRenderer>[Source.SurfaceRenderers.Count];
        SurfaceSlots = new int[AuthoredSurfaces.Length];
        for (int S = 0; S < AuthoredSurfaces.Length; S++) {
            AuthoredSurfaces[S] = ComponentBinding<MeshRenderer>.Create(
                Template, Source.SurfaceRenderers[S]);
            SurfaceSlots[S] = Source.SurfaceSlots[S];
        }
        // ContactRegionCount sizes both arrays. Frames come from ContactFrames and regions from
        // ContactRegion(Index).
        ContactFrames = new TransformBinding[Source.ContactRegionCount];
        ContactRegions = new JalletixZoneVolume[ContactFrames.Length];
        for (int Index = 0; Index < ContactFrames.Length; Index++) {
            ContactFrames[Index] = TransformBinding.Create(
                Template, Source.ContactFrames[Index]);
            ContactRegions[Index] = Source.ContactRegion(Index);
        }
        ContactProxies =
            new ComponentBinding<Collider>[Source.ContactProxies.Count];
        for (int Index = 0; Index < ContactProxies.Length; Index++) {
            ContactProxies[Index] = ComponentBinding<Collider>.Create(
                Template, Source.ContactProxies[Index]);
        }
        // Emitter stays null when there is no emitter model. ValidateBindings, Resolve and
        // WriteManifest each test for null before using it.
        if (Source.EmitterModel)
            Emitter = ObjectBinding.Create(Template, Source.EmitterModel);
    }

    internal JALLETIXNativeResolverKind Kind { get; }
    internal JalletixFluidBehavior Behavior { get; }
    internal bool InitiallyEnabled { get; }
    internal JalletixFluidContactMode ContactMode { get; }
    /// <summary>
    /// Maps behavior to a bit value: Water gives 1 &lt;&lt; 1 = 2, Lava gives 1 &lt;&lt; 6 = 64 and
    /// VisualOnly gives 0. Any other enum value throws.
    /// </summary>
    internal int NativeSourceMask => Behavior switch {
        JalletixFluidBehavior.Water => 1 << 1,
        JalletixFluidBehavior.Lava => 1 << 6,
        JalletixFluidBehavior.VisualOnly => 0,
        _ => throw new InvalidOperationException(
            "The prepared fluid behavior is invalid.")
    };
    internal FluidDefinitionContract Definition => Fluid;
    /// <summary>
    /// Chosen by precedence. Surface textures force Custom. Otherwise a fluid definition supplies
    /// its Zone mode in Fluid form or its Flow mode in Source form. Otherwise a set material gives
    /// NativeOverrides and no material gives NativeDefault.
    /// </summary>
    internal JalletixFluidMaterialMode MaterialMode =>
        SurfaceTextures != null ? JalletixFluidMaterialMode.Custom :
        Fluid != null ?
        (Form == JalletixNativeResolverForm.Fluid ?
            Fluid.ZoneMaterialMode : Fluid.FlowMaterialMode) :
        Settings.Material ? JalletixFluidMaterialMode.NativeOverrides :
        JalletixFluidMaterialMode.NativeDefault;
    /// <summary>
    /// True for every LandingModel other than None, so both Native and Custom count.
    /// </summary>
    internal bool HasLandingModel =>
        Settings.LandingModel != JalletixFlowOutput.None;
    /// <summary>
    /// Only Source-form water resolvers report water contacts; a water Zone does not.
    /// </summary>
    internal bool HasWaterContacts => Behavior == JalletixFluidBehavior.Water &&
        Form == JalletixNativeResolverForm.Source;
    internal JalletixNativeResolverForm Form { get; }
    internal JalletixNativeFlowProfile Profile { get; }
    internal JalletixZoneVolume Volume { get; }
    internal float HeatRate { get; }
    internal float Heat { get; }
    internal bool IsKiln { get; }
    /// <summary>
    /// Returns the authoring component held by the binding, not a runtime copy.
    /// </summary>
    internal JALLETIXNativeResolver Source => Component.Source;
    internal Transform Template { get; }
    internal BiomeId BiomeId { get; }
    internal float CoverDelaySeconds { get; }
    internal ComponentBinding<JALLETIXNativeResolver> SourceBinding => Component;
    /// <summary>
    /// These are the node counts returned by NativeFlowProvider.WritePrefab at capture, or null
    /// when that prefab was not captured.
    /// </summary>
    internal int? EndRockNodes => EndRock?.Nodes;
    internal int? SplashNodes => Splash?.Nodes;
    internal int? AlongSplineNodes => AlongSpline?.Nodes;
    /// <summary>
    /// Returns null when details are off. Otherwise Index must lie within the Details array.
    /// </summary>
    internal int? DetailNodes(int Index) =>
        Details == null ? default(int?) : Details[Index].Nodes;

    /// <summary>
    /// Runs every authoring check in a fixed order and throws ArgumentException at the first
    /// failure, so a returned contract comes from a source that passed all of them. Definitions is
    /// passed to FluidDefinitionContract.Capture. SurfaceTextures is looked up by source, and a
    /// source with no entry gets no textures.
    /// </summary>
    internal static NativeFlowContract Capture(Transform Template,
        BiomeId Id, JALLETIXNativeResolver Source,
        Dictionary<JalletixFluidDefinition, FluidDefinitionContract> Definitions,
        IReadOnlyDictionary<JALLETIXNativeResolver, SurfaceTextureAuthoringContract> SurfaceTextures) {
        // The contact array checks run first, and for Source form the output selections are
        // checked too, before any fluid definition is captured.
        Source.ValidateContactArrays();
        if (Source.Form == JalletixNativeResolverForm.Source) {
            Source.SourceSettings.ValidateOutputSelections(Source.FluidDefinition);
        }
        // Only a CustomFluid resolver captures a definition. Any other kind that still references
        // a definition is rejected just below.
        FluidDefinitionContract Fluid = Source.Kind ==
            JALLETIXNativeResolverKind.CustomFluid ?
            FluidDefinitionContract.Capture(
                Source.FluidDefinition, Definitions) : null;
        if (Fluid == null && Source.FluidDefinition != null) {
            throw new ArgumentException(string.Format(
                "Biome '{0}' native resolver cannot carry a Custom Fluid definition.",
                Id));
        }
        // With a Custom Fluid, both the generated surface material and the settings material must
        // be unset.
        if (Fluid != null && (Source.GeneratedSurfaceMaterial ||
            Source.SourceSettings.Material)) {
            throw new ArgumentException(
                "Custom Fluid materials belong to its Fluid Definition.");
        }
        // A Source-form resolver may not keep a generated surface material. A Simulated Spline
        // source may not keep a surface renderer either.
        if ((Source.Form == JalletixNativeResolverForm.Source &&
            Source.GeneratedSurfaceMaterial) ||
            (Source.Form == JalletixNativeResolverForm.Source &&
             Source.SourceProfile == JalletixNativeFlowProfile.SimulatedSpline &&
             Source.SurfaceRenderer)) {
            throw new ArgumentException(
                "Fluid Source cannot carry an unused Zone or authored surface material.");
        }
        // Uses the same derivation as the constructor. It is repeated here because the checks
        // below need it before any instance exists.
        JalletixFluidBehavior Behavior = Fluid?.Behavior ?? (Source.Kind ==
            JALLETIXNativeResolverKind.Water ? JalletixFluidBehavior.Water :
            JalletixFluidBehavior.Lava);
        JalletixNativeFlowSettings Settings = Source.Form ==
            JalletixNativeResolverForm.Source ?
            ResolveSettings(Source, Fluid) : Source.SourceSettings;
        if (Source.Form == JalletixNativeResolverForm.Source) {
            // Settings are validated against the Water or Lava kind only, so a VisualOnly behavior
            // is checked as Lava here. Zone-form resolvers instead need a Box volume unless they
            // are VisualOnly.
            Settings.Validate(Behavior == JalletixFluidBehavior.Water ?
                JALLETIXNativeResolverKind.Water : JALLETIXNativeResolverKind.Lava,
                Source.SourceProfile);
        } else if (Behavior != JalletixFluidBehavior.VisualOnly &&
            Source.Volume.Shape != JalletixZoneShape.Box) {
            throw new ArgumentException(string.Format(
                "Biome '{0}' fluid Zone needs a Box volume.", Id));
        }
        // Checks the source transform and every ancestor for moving controllers; see
        // ValidateStaticSource.
        ValidateStaticSource(Source.transform);
        // A Custom Fluid Zone that is not VisualOnly also has its transform checked by the
        // settings type.
        if (Fluid != null && Source.Form == JalletixNativeResolverForm.Fluid &&
            Behavior != JalletixFluidBehavior.VisualOnly) {
            JalletixNativeFlowSettings.ValidateZoneTransform(Source.transform);
        }
        // For Ray Waterfall, the start and end anchors must lie inside the source. The endpoint is
        // optional, but when set it must also lie inside.
        if (Source.Form == JalletixNativeResolverForm.Source && Source.SourceProfile ==
            JalletixNativeFlowProfile.RayWaterfall) {
            if (!TransformOwnership.Contains(Source.transform,
                    Settings.RayStart) || !TransformOwnership.Contains(
                    Source.transform, Settings.RayEnd) ||
                (Settings.Endpoint && !TransformOwnership.Contains(
                    Source.transform, Settings.Endpoint))) {
                throw new ArgumentException(string.Format(
                    "Biome '{0}' waterfall anchors must belong to its source.", Id));
            }
        }
        // SFX is considered only for Source form with the pusher enabled. In that case it needs at
        // least one clip and a settings object.
        var Sfx = Source.Form == JalletixNativeResolverForm.Source &&
            Settings.EnablePusher ? Settings.PusherSfx : null;
        if (Sfx && ((Sfx.clips == null || Sfx.clips.Length == 0) ||
            Sfx.settings == null)) {
            throw new ArgumentException(string.Format(
                "Biome '{0}' waterfall SFX has no native audio payload.", Id));
        }
        // The resolver must sit on its own Root object, be enabled and have no Presentation, and
        // its cover delay must pass the transition check.
        if (!Source.Root || Source.Root != Source.gameObject ||
            !Source.enabled || Source.Presentation ||
            JalletixAuthoringValueContract.TransitionFailure(
                Source.Transition.CoverDelaySeconds) != null) {
            throw new ArgumentException(string.Format(
                "Biome '{0}' flow root or presentation is invalid.", Id));
        }
        // A positive cover delay is refused for a Zone without a Custom Fluid. It is also refused
        // below whenever baked lights are spawned.
        if (Source.Transition.CoverDelaySeconds > 0f &&
            Source.Form != JalletixNativeResolverForm.Source && Fluid == null) {
            throw new ArgumentException(string.Format(
                "Biome '{0}' native Lava Zone requires zero Cover Delay.",
                Id));
        }
        if (Source.Transition.CoverDelaySeconds > 0f && Settings.SpawnLights) {
            throw new ArgumentException(string.Format(
                "Biome '{0}' baked flow lighting cannot fade. Set Cover Delay to zero.",
                Id));
        }
        // Baked lights also require the source to start enabled.
        if (!Source.InitiallyEnabled && Settings.SpawnLights) {
            throw new ArgumentException(
                "Initially disabled fluid sources cannot use baked flow lights. Disable Spawn Lights.");
        }
        // Rejects the source if any Rigidbody, Animator or Animation exists below it, inactive
        // ones included, or if an Animator or Animation sits on the source or an ancestor.
        if (Source.GetComponentsInChildren<Rigidbody>(true).Length != 0 ||
            Source.GetComponentInParent<Animator>(true) ||
            Source.GetComponentInParent<Animation>(true) ||
            Source.GetComponentsInChildren<Animator>(true).Length != 0 ||
            Source.GetComponentsInChildren<Animation>(true).Length != 0) {
            throw new ArgumentException(string.Format(
                "Biome '{0}' native flow cannot use a moving or animated source.",
                Id));
        }
        // A CustomSpawnCondition anywhere in the hierarchy, inactive objects included, is refused.
        if (Source.GetComponentsInChildren<CustomSpawnCondition>(true).Length != 0) {
            throw new ArgumentException(string.Format(
                "Biome '{0}' native flow contains a prebuilt spawn condition.",
                Id));
        }
        // For lava, the heat rate must be finite and above zero, and heat must be finite and zero
        // or more. For example, a rate of 0 fails but a heat of 0 passes. Fluid definition values
        // replace the resolver's own when a definition exists.
        if (Behavior == JalletixFluidBehavior.Lava && (!Single.IsFinite(
                Fluid?.HeatRate ?? Source.LavaHeatRate) ||
            (Fluid?.HeatRate ?? Source.LavaHeatRate) <= 0f ||
            !Single.IsFinite(Fluid?.Heat ?? Source.LavaHeat) ||
            (Fluid?.Heat ?? Source.LavaHeat) < 0f)) {
            throw new ArgumentException(string.Format(
                "Biome '{0}' local lava heat settings are invalid.", Id));
        }
        // A Zone, or a Ray Waterfall source, that does not use Authored Surface needs an enabled,
        // rendering mesh renderer inside the source, with a mesh and exactly one material.
        if (Source.Form == JalletixNativeResolverForm.Fluid ||
            Source.SourceProfile == JalletixNativeFlowProfile.RayWaterfall) {
            if (Source.SourceProfile != JalletixNativeFlowProfile.AuthoredSurface) {
                MeshRenderer Renderer = Source.SurfaceRenderer;
                if (!Renderer ||
                    !TransformOwnership.Contains(Source.transform, Renderer.transform) ||
                    !Renderer.enabled || Renderer.forceRenderingOff ||
                    !Renderer.GetComponent<MeshFilter>() ||
                    !Renderer.GetComponent<MeshFilter>().sharedMesh ||
                    Renderer.sharedMaterials.Length != 1 ||
                    !Renderer.sharedMaterial) {
                    throw new ArgumentException(string.Format(
                        "Biome '{0}' flow needs an owned mesh surface and one material.",
                        Id));
                }
                // Runs the same active-chain walk as the constructor, this time from the renderer
                // up to the source.
                for (Transform Owner = Renderer.transform;
                    Owner != Source.transform; Owner = Owner.parent) {
                    if (!Owner.gameObject.activeSelf) {
                        throw new ArgumentException(string.Format(
                            "Biome '{0}' flow surface must be active under its source.",
                            Id));
                    }
                }
            }
        }
        Source.ValidateEmitterModel();
        // Authored Surface sources get their own validation and may not request any generated
        // output. Any other profile must carry no authored surfaces, slots, contact regions or
        // proxies.
        if (Source.SourceProfile == JalletixNativeFlowProfile.AuthoredSurface) {
            Source.ValidateAuthoredSurface(Behavior);
            if (Settings.GenerateSplash || Settings.GenerateAlongSpline ||
                Settings.GenerateDetails || Settings.SpawnLights ||
                Settings.EnablePusher ||
                Settings.LandingModel != JalletixFlowOutput.None) {
                throw new ArgumentException(string.Format(
                    "Biome '{0}' Authored Surface does not generate landing models, spline decoration, lights or pushers.",
                    Id));
            }
        } else if (Source.SurfaceRenderers.Count != 0 ||
            Source.SurfaceSlots.Count != 0 ||
            Source.ContactRegionCount != 0 ||
            Source.ContactProxies.Count != 0) {
            throw new ArgumentException(string.Format(
                "Biome '{0}' fluid contact payload requires Authored Surface.",
                Id));
        }
        // Rejects any descendant, inactive ones included, that already uses the reserved output
        // name. The source object itself is exempt.
        foreach (Transform Child in Source.GetComponentsInChildren<Transform>(true)) {
            if (Child != Source.transform &&
                Child.name == "__JALLETIX_NativeFlow") {
                throw new ArgumentException(string.Format(
                    "Biome '{0}' contains reserved native flow output.", Id));
            }
        }
        // TryGetValue leaves SourceTextures null when the dictionary has no entry for this source.
        SurfaceTextures.TryGetValue(Source, out SurfaceTextureAuthoringContract SourceTextures);
        if (SourceTextures != null && (Source.Form != JalletixNativeResolverForm.Source
            || Source.SourceProfile != JalletixNativeFlowProfile.SimulatedSpline)) {
            throw new ArgumentException("Generated Surface Textures requires a Simulated Spline fluid source.");
        }
        // With a fluid definition, the texture material must be that definition's Custom flow
        // material. Without a definition, the settings must carry no material of their own.
        if (SourceTextures != null && (Fluid != null ?
            Fluid.FlowMaterialMode != JalletixFluidMaterialMode.Custom ||
            Fluid.FlowMaterial != SourceTextures.Material :
            Settings.Material)) {
            throw new ArgumentException("Fluid and Surface Textures must use one Custom material. Remove the native material override.");
        }
        return new NativeFlowContract(Template, Source, Fluid, SourceTextures, Id);
    }

    /// <summary>
    /// Rebuilds the settings the way the constructor did and compares them with the captured state.
    /// Scalars are compared by re-encoding and objects by equality. Zone form compares only the
    /// material. Source form compares anchors, prefabs, material and SFX, skipping the payload of
    /// any disabled output.
    /// </summary>
    internal bool MatchesMetadata(JALLETIXNativeResolver Source) {
        JalletixNativeFlowSettings Native = Form == JalletixNativeResolverForm.Source ?
            ResolveSettings(Source, Fluid) : Source.SourceSettings;
        // The override is applied again so the comparison sees the same material the constructor
        // stored.
        if (SurfaceTextures != null) Native.Material = SurfaceTextures.Material;
        return Kind == Source.Kind && Form == Source.Form &&
            Profile == Source.SourceProfile &&
            Volume.Equals(Source.Volume) &&
            Fluid?.Source == Source.FluidDefinition &&
            Surface?.Source == Source.SurfaceRenderer &&
            Scalars.AsSpan().SequenceEqual(EncodeScalars(Source)) &&
            (Form != JalletixNativeResolverForm.Source ? Settings.Material ==
                (Fluid == null ? Source.GeneratedSurfaceMaterial :
                    Fluid.ZoneMaterial) : Settings.RayStart == Native.RayStart &&
            Settings.RayEnd == Native.RayEnd &&
            Settings.Endpoint == Native.Endpoint &&
            Settings.EndRock == Native.EndRock &&
            (!Settings.GenerateSplash || Settings.Splash == Native.Splash) &&
            (!Settings.GenerateAlongSpline ||
                Settings.SpawnAlongSpline == Native.SpawnAlongSpline) &&
            Settings.Material == Native.Material &&
            (!Settings.EnablePusher || Settings.PusherSfx == Native.PusherSfx) &&
            (!Settings.GenerateDetails || SameDetails(Native)));
    }

    /// <summary>
    /// Two null arrays match, and exactly one null array does not. Otherwise the lengths and every
    /// element must be equal in order, so a reordered list counts as a change.
    /// </summary>
    private bool SameDetails(JalletixNativeFlowSettings Native) {
        if (Settings.DetailsAlongSpline == null || Native.DetailsAlongSpline == null) {
            return Settings.DetailsAlongSpline == null &&
                Native.DetailsAlongSpline == null;
        }
        if (Settings.DetailsAlongSpline.Length != Native.DetailsAlongSpline.Length)
            return false;
        for (int Index = 0; Index < Settings.DetailsAlongSpline.Length; Index++) {
            if (Settings.DetailsAlongSpline[Index] != Native.DetailsAlongSpline[Index])
                return false;
        }
        return true;
    }

    /// <summary>
    /// Checks the resolver binding, then the metadata, then every sub-binding. The first mismatch
    /// throws InvalidOperationException.
    /// </summary>
    internal void Validate(Transform Template, BiomeId Id) {
        Component.Validate(Template, Id, "native flow");
        if (!MatchesMetadata(Source)) {
            throw new InvalidOperationException(string.Format(
                "Biome '{0}' changed native flow settings after sealing.", Id));
        }
        ValidateBindings(Template, Id);
    }

    internal void ValidateBindings(Transform Template, BiomeId Id) {
        Surface?.Validate(Template, Id, "native flow surface");
        // A fingerprint exists only when Surface was created, so Surface.Source is never reached
        // with Surface null.
        if (SurfaceFingerprint != null && !SurfaceFingerprint.AsSpan().SequenceEqual(
            VisualFingerprintWriter.HashParticleGraph(Surface.Source.transform, Template,
                Array.Empty<ParticleSystem>(), Array.Empty<ParticleSystem>()))) {
            throw new InvalidOperationException(string.Format(
                "Biome '{0}' changed its native flow surface before sealing.",
                Id));
        }
        // The TransformBinding calls take Id.Value, while the other bindings take the BiomeId
        // itself.
        RayStart?.Validate(Template, Id.Value, "waterfall ray start");
        RayEnd?.Validate(Template, Id.Value, "waterfall ray end");
        Endpoint?.Validate(Template, Id.Value, "waterfall endpoint");
        EndRock?.Validate(Template, Id); Splash?.Validate(Template, Id);
        AlongSpline?.Validate(Template, Id);
        // Each captured prefab re-hashes itself and compares the result with its capture-time
        // bytes.
        if (Details != null) foreach (var Prefab in Details)
                Prefab.Validate(Template, Id);
        foreach (ComponentBinding<MeshRenderer> Surface in AuthoredSurfaces)
            Surface.Validate(Template, Id, "authored fluid surface");
        foreach (TransformBinding Frame in ContactFrames)
            Frame.Validate(Template, Id.Value, "authored water contact frame");
        foreach (ComponentBinding<Collider> Proxy in ContactProxies)
            Proxy.Validate(Template, Id, "authored lava contact proxy");
        Emitter?.Validate(Template, Id, "fluid emitter model");
    }

    /// <summary>
    /// Maps the sealed contract onto a runtime hierarchy. If the resolved source already has a
    /// runtime owned by this same contract, that runtime is returned, so repeated calls build only
    /// one. An existing owner from a different contract throws.
    /// </summary>
    internal NativeFlowRuntime Resolve(Transform RuntimeRoot, BiomeId Id,
        GeneratedGeometryBudget Budget, Transform BiomeFrame) {
        JALLETIXNativeResolver Source = Component.Resolve(RuntimeRoot, Id,
            "native flow");
        if (NativeFlowRuntime.TryGetSourceOwner(Source,
            out NativeFlowRuntime Existing)) {
            if (!ReferenceEquals(Existing.Contract, this)) {
                throw new InvalidOperationException(
                    "A native flow source changed its sealed owner.");
            }
            return Existing;
        }
        // Starts from the captured settings and replaces each authoring reference with its runtime
        // counterpart. Absent bindings become null.
        JalletixNativeFlowSettings Native = Settings;
        Native.RayStart = RayStart?.Resolve(RuntimeRoot);
        Native.RayEnd = RayEnd?.Resolve(RuntimeRoot);
        Native.Endpoint = Endpoint?.Resolve(RuntimeRoot);
        Native.EndRock = EndRock?.Resolve(RuntimeRoot, Id);
        Native.Splash = Splash?.Resolve(RuntimeRoot, Id);
        Native.SpawnAlongSpline = AlongSpline?.Resolve(RuntimeRoot, Id);
        // Details get a fresh array of resolved prefabs. Whenever Details is null, the constructor
        // has already left the settings' details array null.
        if (Details != null) {
            Native.DetailsAlongSpline = new GameObject[Details.Length];
            for (int Index = 0; Index < Details.Length; Index++) {
                Native.DetailsAlongSpline[Index] =
                    Details[Index].Resolve(RuntimeRoot, Id);
            }
        }
        // Each authored surface is paired with its captured slot number at the same index.
        var AuthoringSurfaces =
            new (MeshRenderer Renderer, int Slot)[AuthoredSurfaces.Length];
        for (int Index = 0; Index < AuthoringSurfaces.Length; Index++)
            AuthoringSurfaces[Index] = (AuthoredSurfaces[Index].Resolve(
                RuntimeRoot, Id,
                "authored fluid surface"), SurfaceSlots[Index]);
        var Regions =
            new (Transform Frame, JalletixZoneVolume Region)[ContactFrames.Length];
        for (int Index = 0; Index < Regions.Length; Index++)
            Regions[Index] = (ContactFrames[Index].Resolve(RuntimeRoot),
                ContactRegions[Index]);
        Collider[] Proxies = new Collider[ContactProxies.Length];
        for (int Index = 0; Index < Proxies.Length; Index++)
            Proxies[Index] = ContactProxies[Index].Resolve(
                RuntimeRoot, Id, "authored lava contact proxy");
        // Absent surface and emitter bindings are passed on as null.
        return NativeFlowRuntime.Create(this, Source, Native,
            Surface?.Resolve(RuntimeRoot, Id, "flow surface"), Budget,
            AuthoringSurfaces, Regions, Proxies,
            Emitter?.Resolve(RuntimeRoot, Id, "fluid emitter model"), BiomeFrame);
    }
    /// <summary>
    /// Writes the fields in a fixed order, and that order is the format. The optional prefabs, the
    /// fluid and the emitter each get a presence bool. The surface fingerprint writes length 0 when
    /// absent. Details writes -1 for null so it differs from an empty array, which writes 0.
    /// </summary>
    internal void WriteManifest(BinaryWriter Writer) {
        Component.WriteManifest(Writer);
        Writer.Write(Scalars.Length);
        Writer.Write(Scalars);
        // The surface and ray bindings write their data only when present and have no presence
        // flag of their own.
        Surface?.WriteManifest(Writer);
        RayStart?.WriteManifest(Writer);
        RayEnd?.WriteManifest(Writer);
        Endpoint?.WriteManifest(Writer);
        Writer.Write(SurfaceFingerprint?.Length ?? 0);
        if (SurfaceFingerprint != null) Writer.Write(SurfaceFingerprint);
        WritePrefab(EndRock, Writer); WritePrefab(Splash, Writer);
        WritePrefab(AlongSpline, Writer);
        Writer.Write(Details?.Length ?? -1);
        if (Details != null) foreach (var Prefab in Details)
            Prefab.WriteManifest(Writer);
        Writer.Write(Fluid != null); Fluid?.WriteManifest(Writer);
        Writer.Write(AuthoredSurfaces.Length);
        for (int Index = 0; Index < AuthoredSurfaces.Length; Index++) {
            AuthoredSurfaces[Index].WriteManifest(Writer);
            Writer.Write(SurfaceSlots[Index]);
        }
        Writer.Write(ContactFrames.Length);
        for (int Index = 0; Index < ContactFrames.Length; Index++) {
            ContactFrames[Index].WriteManifest(Writer);
            ZoneVolumeContract.WriteManifest(Writer, ContactRegions[Index]);
        }
        Writer.Write(ContactProxies.Length);
        foreach (ComponentBinding<Collider> Proxy in ContactProxies)
            Proxy.WriteManifest(Writer);
        Writer.Write(Emitter != null); Emitter?.WriteManifest(Writer);
    }

    /// <summary>
    /// Serializes the authoring values in a fixed order. Enums are narrowed to one byte, and
    /// materials and meshes are written as hashes rather than references. Zone-form and Source-form
    /// resolvers write different middle sections, and both then write authored surfaces, contact
    /// regions and proxies.
    /// </summary>
    private static byte[] EncodeScalars(JALLETIXNativeResolver Source) {
        using (MemoryStream Memory = new MemoryStream())
        using (BinaryWriter Writer = new BinaryWriter(Memory)) {
            Writer.Write((byte)Source.Kind);
            Writer.Write((byte)Source.Form);
            Writer.Write((byte)Source.SourceProfile);
            Writer.Write(Source.InitiallyEnabled);
            Writer.Write((byte)Source.ContactMode);
            ManifestEncoding.WriteScalar(Writer,
                Source.Transition.CoverDelaySeconds);
            // The resolver's raw lava fields are written even when a fluid definition replaces
            // them.
            NativeFlowProvider.WriteScalars(Writer, Source.LavaHeatRate,
                Source.LavaHeat); Writer.Write(Source.LavaIsKiln);
            // Zone form records whether a generated surface material exists and, if so, its hash.
            if (Source.Form == JalletixNativeResolverForm.Fluid) {
                Writer.Write(Source.GeneratedSurfaceMaterial != null);
                if (Source.GeneratedSurfaceMaterial) Writer.Write(
                    VisualFingerprintWriter.HashSerializedObject(
                        Source.GeneratedSurfaceMaterial,
                    "JALLETIX/FlowAuthoredMaterial/v1"));
            }
            if (Source.Form == JalletixNativeResolverForm.Source) {
                JalletixNativeFlowSettings S = Source.SourceSettings;
                NativeFlowProvider.WriteScalars(Writer,
                    S.SpawnVelocity, S.Gravity, S.WallStick, S.Drag,
                    S.TimeStep, S.MaxLength, S.PreferredDistancePerFrame,
                    S.Radius, S.SegmentsPerUnit, S.WaterForce, S.WaterDrag,
                    S.WaterRagdollLength,
                    S.PusherFallTime, S.PusherKnockback, S.PusherDownwardKnockback,
                    S.PusherCooldown);
                Writer.Write(S.MaxSteps);
                Writer.Write(S.SpawnLights);
                Writer.Write(S.StepsAlongSpline);
                Writer.Write(S.Sides);
                Writer.Write(S.Capped); Writer.Write(S.WaterRagdoll);
                Writer.Write(S.EnablePusher);
                Writer.Write(S.GenerateSplash); Writer.Write(S.GenerateAlongSpline);
                Writer.Write(S.GenerateDetails);
                Writer.Write((byte)S.LandingPolicy);
                Writer.Write((byte)S.LandingModel);
                Writer.Write((byte)S.SplashPresentation);
                Writer.Write((byte)S.SamplePresentation);
                Writer.Write((byte)S.DetailPresentation);
                Writer.Write(S.Material != null);
                if (S.Material) Writer.Write(
                    VisualFingerprintWriter.HashSerializedObject(S.Material,
                    "JALLETIX/FlowAuthoredMaterial/v1"));
                // SFX is written as null when the pusher is off, so a leftover clip on a disabled
                // pusher does not change the bytes.
                NativeFlowProvider.WriteSfx(Writer,
                    S.EnablePusher ? S.PusherSfx : null);
            }
            // Each authored surface contributes its slot and a graph hash taken relative to the
            // source transform, not the template.
            Writer.Write(Source.SurfaceRenderers.Count);
            for (int S = 0; S < Source.SurfaceRenderers.Count; S++) {
                Writer.Write(Source.SurfaceSlots[S]);
                Writer.Write(VisualFingerprintWriter.HashParticleGraph(
                    Source.SurfaceRenderers[S].transform, Source.transform,
                    Array.Empty<ParticleSystem>(), Array.Empty<ParticleSystem>()));
            }
            // Each contact region writes its volume, its frame's path relative to the source and
            // its local transform fingerprint.
            Writer.Write(Source.ContactRegionCount);
            for (int Index = 0; Index < Source.ContactRegionCount; Index++) {
                ZoneVolumeContract.WriteManifest(Writer,
                    Source.ContactRegion(Index));
                Transform Frame = Source.ContactFrames[Index];
                Writer.Write(DeterministicObjectIdentity.RelativeComponentPath(
                    Frame, Source.transform));
                LocalTransformFingerprint.Create(Frame).WriteManifest(Writer);
            }
            Writer.Write(Source.ContactProxies.Count);
            foreach (Collider Proxy in Source.ContactProxies) {
                Writer.Write(DeterministicObjectIdentity.RelativeComponentPath(
                    Proxy, Source.transform));
                LocalTransformFingerprint.Create(Proxy.transform).WriteManifest(Writer);
                Writer.Write(Proxy.enabled); Writer.Write(Proxy.isTrigger);
                // Each proxy writes a type tag followed by its shape: 0 for box, 1 for sphere, 2
                // for capsule and 3 for mesh. Any other collider type throws.
                switch (Proxy) {
                    case BoxCollider Box:
                        Writer.Write((byte)0);
                        ManifestEncoding.WriteVector(Writer, Box.center);
                        ManifestEncoding.WriteVector(Writer, Box.size);
                        break;
                    case SphereCollider Sphere:
                        Writer.Write((byte)1);
                        ManifestEncoding.WriteVector(Writer, Sphere.center);
                        ManifestEncoding.WriteScalar(Writer, Sphere.radius);
                        break;
                    case CapsuleCollider Capsule:
                        Writer.Write((byte)2);
                        ManifestEncoding.WriteVector(Writer, Capsule.center);
                        NativeFlowProvider.WriteScalars(Writer,
                            Capsule.radius, Capsule.height);
                        Writer.Write(Capsule.direction);
                        break;
                    case MeshCollider Mesh:
                        Writer.Write((byte)3); Writer.Write(Mesh.convex);
                        Writer.Write((int)Mesh.cookingOptions);
                        Writer.Write(VisualFingerprintWriter.HashSerializedObject(
                            Mesh.sharedMesh, "JALLETIX/FluidContactMesh/v1"));
                        break;
                    default:
                        throw new InvalidOperationException(
                            "The sealed fluid contact proxy is unsupported.");
                }
            }
            // The bytes are taken before the using blocks dispose the writer and stream.
            return Memory.ToArray();
        }
    }

    /// <summary>
    /// Applies the fluid definition's overrides, then turns every Auto output choice into a
    /// concrete one and rewrites the Generate flags from the results. For example,
    /// SplashPresentation Auto with GenerateSplash true and no Splash prefab becomes Native, so
    /// splash stays on with a null payload. An explicit Custom choice with GenerateSplash false
    /// instead turns GenerateSplash on.
    /// </summary>
    private static JalletixNativeFlowSettings ResolveSettings(JALLETIXNativeResolver Source,
        FluidDefinitionContract Fluid) {
        JalletixNativeFlowSettings Result = Source.SourceSettings;
        if (Fluid != null) Result = Fluid.Resolve(Result);
        // The landing model is always treated as enabled, so Auto resolves to Custom with an
        // EndRock and to Native without one, never to None.
        Result.LandingModel = ResolveOutput(Result.LandingModel, true,
            Result.EndRock != null);
        Result.SplashPresentation = ResolveOutput(Result.SplashPresentation,
            Result.GenerateSplash, Result.Splash != null);
        Result.SamplePresentation = ResolveOutput(Result.SamplePresentation,
            Result.GenerateAlongSpline, Result.SpawnAlongSpline != null);
        // An empty details array counts as no payload.
        Result.DetailPresentation = ResolveOutput(Result.DetailPresentation,
            Result.GenerateDetails,
            Result.DetailsAlongSpline != null && Result.DetailsAlongSpline.Length > 0);
        Result.GenerateSplash = Result.SplashPresentation != JalletixFlowOutput.None;
        Result.GenerateAlongSpline =
            Result.SamplePresentation != JalletixFlowOutput.None;
        Result.GenerateDetails = Result.DetailPresentation != JalletixFlowOutput.None;
        // Each output resolved to None loses its payload.
        if (Result.LandingModel == JalletixFlowOutput.None) Result.EndRock = null;
        if (!Result.GenerateSplash) Result.Splash = null;
        if (!Result.GenerateAlongSpline) Result.SpawnAlongSpline = null;
        if (!Result.GenerateDetails) Result.DetailsAlongSpline = null;
        // VisualOnly fluids may use only Custom or None outputs and cannot spawn lights or a
        // pusher.
        if (Fluid?.Behavior == JalletixFluidBehavior.VisualOnly) {
            if (Result.LandingModel == JalletixFlowOutput.Native ||
                Result.SplashPresentation == JalletixFlowOutput.Native ||
                Result.SamplePresentation == JalletixFlowOutput.Native ||
                Result.DetailPresentation == JalletixFlowOutput.Native ||
                Result.SpawnLights || Result.EnablePusher) {
                throw new ArgumentException(
                    "Visual Only fluid requires Custom or None decoration and no native lights or pusher.");
            }
        }
        return Result;
    }

    /// <summary>
    /// The root must hold the only WaterfallTrigger, the only StatusEmitter (of exactly that type)
    /// and the only Collider, a trigger CapsuleCollider. Scale must be uniform, positive and
    /// encodable. Capsule direction must be 0 to 2 and height at least twice the radius, so radius
    /// 0.5 needs height 1 or more. The emitter must be Hot with amount zero or less, positive
    /// radius and tick time, and neither overlap prevention nor zone warning.
    /// </summary>
    internal static void ValidateWaterContact(GameObject Prefab) {
        CapsuleCollider Capsule = Prefab.GetComponent<CapsuleCollider>();
        StatusEmitter Emitter = Prefab.GetComponent<StatusEmitter>();
        Vector3 Scale = Prefab.transform.localScale;
        if (!Prefab.GetComponent<WaterfallTrigger>() || !Capsule ||
            !Capsule.isTrigger || !Emitter || Emitter.GetType() != typeof(StatusEmitter) ||
            Prefab.GetComponentsInChildren<WaterfallTrigger>(true).Length != 1 ||
            Prefab.GetComponentsInChildren<StatusEmitter>(true).Length != 1 ||
            Prefab.GetComponentsInChildren<Collider>(true).Length != 1 ||
            !ManifestEncoding.CanEncode(Scale.x) || Scale.x <= 0f ||
            Scale.x != Scale.y || Scale.x != Scale.z ||
            Capsule.direction < 0 || Capsule.direction > 2 ||
            Capsule.radius <= 0f || Capsule.height < Capsule.radius * 2f ||
            Emitter.statusType != CharacterAfflictions.STATUSTYPE.Hot ||
            Emitter.amount > 0f || Emitter.radius <= 0f ||
            Emitter.tickTime <= 0f || Emitter.preventOverlap ||
            Emitter.inZoneWarning) {
            throw new ArgumentException(
                "Water flow contact needs one root native trigger, cooling emitter and trigger capsule.");
        }
    }

    /// <summary>
    /// Checks the transform through the settings type, then walks from the source itself to the
    /// scene root. It rejects any MoveTransform, FollowTransform, FollowBodypart or MovingLava on
    /// the way, and any Rotate whose tf contains the source.
    /// </summary>
    internal static void ValidateStaticSource(Transform Source) {
        JalletixNativeFlowSettings.ValidateTransform(Source);
        for (Transform Owner = Source; Owner; Owner = Owner.parent) {
            foreach (MonoBehaviour Behaviour in Owner.GetComponents<MonoBehaviour>())
                if (Behaviour is MoveTransform || Behaviour is FollowTransform ||
                    Behaviour is FollowBodypart || Behaviour is MovingLava ||
                    (Behaviour is Rotate Rotate && Rotate.tf &&
                        TransformOwnership.Contains(Rotate.tf, Source)))
                    throw new ArgumentException(
                        "Native flow sources cannot follow a moving native controller.");
        }
    }
    /// <summary>
    /// VisualOnly decorations may carry no collider, status emitter, waterfall trigger or pusher
    /// anywhere in their hierarchy. Capture then receives Water for water behavior and Lava
    /// otherwise, so VisualOnly prefabs also face the lava restrictions.
    /// </summary>
    private FlowPrefab NewPrefab(GameObject Prefab) {
        if (Behavior == JalletixFluidBehavior.VisualOnly &&
            (Prefab.GetComponentsInChildren<Collider>(true).Length != 0 ||
             Prefab.GetComponentsInChildren<StatusEmitter>(true).Length != 0 ||
             Prefab.GetComponentsInChildren<WaterfallTrigger>(true).Length != 0 ||
             Prefab.GetComponentsInChildren<WaterfallPusher>(true).Length != 0))
            throw new ArgumentException(
                "Visual Only fluid decoration cannot contain contact or status components.");
        return FlowPrefab.Capture(Template, Prefab, Behavior ==
            JalletixFluidBehavior.Water ? JALLETIXNativeResolverKind.Water :
            JALLETIXNativeResolverKind.Lava);
    }

    /// <summary>
    /// A bool precedes each optional prefab, so an absent prefab writes only false.
    /// </summary>
    private static void WritePrefab(FlowPrefab Prefab, BinaryWriter Writer) {
        Writer.Write(Prefab != null);
        Prefab?.WriteManifest(Writer);
    }

    /// <summary>
    /// A non-Auto choice is returned unchanged. Auto becomes None when disabled, Custom when
    /// enabled with a payload, and Native when enabled without one.
    /// </summary>
    internal static JalletixFlowOutput ResolveOutput(JalletixFlowOutput Choice,
        bool Enabled, bool Payload) {
        if (Choice != JalletixFlowOutput.Auto) return Choice;
        return !Enabled ? JalletixFlowOutput.None :
            Payload ? JalletixFlowOutput.Custom : JalletixFlowOutput.Native;
    }

    /// <summary>
    /// Records one decoration prefab: a binding when it lives under the template, plus the bytes
    /// and node count produced by NativeFlowProvider.WritePrefab, so later checks can detect edits.
    /// </summary>
    private sealed class FlowPrefab {
        private readonly GameObject Source;
        private readonly ObjectBinding Binding;
        private readonly byte[] Fingerprint;
        internal readonly int Nodes;

        private FlowPrefab(Transform Template, GameObject Source,
            JALLETIXNativeResolverKind Kind) {
            this.Source = Source;
            // A prefab inside the template is bound and later resolved to its runtime copy. One
            // outside the template is accepted only when its scene is not valid, as with a prefab
            // asset; an object from another scene throws.
            if (TransformOwnership.Contains(Template, Source.transform)) {
                Binding = ObjectBinding.Create(Template, Source);
            } else if (Source.scene.IsValid()) {
                throw new ArgumentException(
                    "A flow output prefab belongs to a foreign scene.");
            }
            // Lava outputs may not contain status emitters, waterfall triggers or pushers anywhere
            // in the hierarchy.
            if (Kind == JALLETIXNativeResolverKind.Lava &&
                (Source.GetComponentsInChildren<StatusEmitter>(true).Length != 0 ||
                 Source.GetComponentsInChildren<WaterfallTrigger>(true).Length != 0 ||
                 Source.GetComponentsInChildren<WaterfallPusher>(true).Length != 0)) {
                throw new ArgumentException(
                    "A lava flow output cannot contain water contact or cooling.");
            }
            using MemoryStream Memory = new MemoryStream();
            // Disposing the writer also closes Memory, but ToArray still works on a closed
            // MemoryStream.
            using (var Writer = new BinaryWriter(Memory)) {
                Nodes = NativeFlowProvider.WritePrefab(Writer, Source);
            }
            Fingerprint = Memory.ToArray();
        }

        internal static FlowPrefab Capture(Transform Template, GameObject Source,
            JALLETIXNativeResolverKind Kind) {
            if (!Source) throw new ArgumentException(
                "A flow output prefab is missing.");
            return new FlowPrefab(Template, Source, Kind);
        }

        /// <summary>
        /// An unbound prefab resolves to the captured object itself.
        /// </summary>
        internal GameObject Resolve(Transform RuntimeRoot, BiomeId Id) =>
            Binding?.Resolve(RuntimeRoot, Id, "flow output prefab") ?? Source;

        internal void Validate(Transform Template, BiomeId Id) {
            if (!Source) throw new InvalidOperationException(string.Format(
                "Biome '{0}' destroyed its flow output prefab before sealing.",
                Id));
            Binding?.Validate(Template, Id, "flow output prefab");
            using MemoryStream Memory = new MemoryStream();
            int Count;
            // The writer leaves Memory open because Memory.Length is read afterwards, and a closed
            // MemoryStream would not allow that.
            using (var Writer = new BinaryWriter(Memory, Encoding.UTF8, true)) {
                Count = NativeFlowProvider.WritePrefab(Writer, Source);
            }
            // GetBuffer can be longer than the written data, so only the first Length bytes are
            // compared. Both the node count and the bytes must match.
            if (Count != Nodes || !Fingerprint.AsSpan().SequenceEqual(
                    Memory.GetBuffer().AsSpan(0, checked((int)Memory.Length)))) {
                throw new InvalidOperationException(string.Format(
                    "Biome '{0}' changed its flow output prefab before sealing.",
                    Id));
            }
        }

        internal void WriteManifest(BinaryWriter Writer) {
            // Writes a binding flag, then the binding if present, then the fingerprint with its
            // length prefix.
            Writer.Write(Binding != null); Binding?.WriteManifest(Writer);
            Writer.Write(Fingerprint.Length); Writer.Write(Fingerprint);
        }
    }
}
}
