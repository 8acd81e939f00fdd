/*
 * Runs one generated fluid or flow prop for a resolver source. Create picks one of six subclasses
 * from the contract's form and its behavior or profile, parks a hidden graph object under the
 * source and takes over its surface renderers. Initialize builds geometry through the subclass
 * Generate while the Harmony prefixes at the end route native line checks and spline mesh
 * application into this runtime, then records the renderers, particles, audio, lights and contacts
 * that were produced. AdoptPublication and Tick drive a coverage transition that fades rendering,
 * emission, volume and light intensity, and gameplay contacts switch on only at full coverage.
 * Dispose undoes the takeover, collecting cleanup failures instead of stopping at the first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Splines;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace JALLETIX.Library;

internal abstract class NativeFlowRuntime : IDisposable
{
    /// <summary>
    /// The runtime whose Initialize is in progress. The Harmony prefixes read it to decide whether
    /// a native call belongs to this generation, so at most one initialization may run at a time.
    /// </summary>
    private static NativeFlowRuntime Active;
    /// <summary>
    /// Shared geometry budget; the runtime reserves instances, nodes, meshes and bytes against it
    /// and releases its whole share in Dispose.
    /// </summary>
    private readonly GeneratedGeometryBudget Budget;
    /// <summary>
    /// Copied from the contract. A value above zero switches on the fading path: cloned coverage
    /// materials, scaled emission, volume and light intensity, and stricter checks on what may be
    /// generated.
    /// </summary>
    private readonly float CoverDelaySeconds;
    /// <summary>
    /// Null for visual-only fluids; the Provider property throws instead of returning null.
    /// </summary>
    private readonly NativeFlowProvider NativeProvider;
    private GameObject EmitterModel;
    /// <summary>
    /// Passed to automatic surface texture binding for generated spline meshes.
    /// </summary>
    private protected Transform BiomeFrame;
    /// <summary>
    /// Component on the source object that points back to this runtime, which is how the static
    /// owner lookups find it from any transform.
    /// </summary>
    private NativeFlowLifetime Lifetime;
    /// <summary>
    /// The surface's renderer-wide block, slot 0 block and material as they were before Create,
    /// restored by Dispose.
    /// </summary>
    private MaterialPropertyBlock InitialSurfaceProperties;
    private MaterialPropertyBlock InitialSurfaceSlotProperties;
    private Material InitialSurfaceMaterial;
    /// <summary>
    /// Holds the target (shown or hidden) and the current coverage between 0 and 1 that
    /// ApplyCoverage pushes into every recorded output.
    /// </summary>
    private JalletixPresentationCoverage Transition;
    /// <summary>
    /// Null until the first AdoptPublication. Tick does nothing and GameplayActive stays false
    /// while it is null.
    /// </summary>
    private HookedPropGeneration.FlowPresentationStart? PublicationStart;
    /// <summary>
    /// Revision of the last adopted source command. Once a publication is owned, commands at or
    /// below it are ignored.
    /// </summary>
    private long SourceCommandRevision;
    /// <summary>
    /// After the first start, audio is resumed with UnPause rather than restarted with Play.
    /// </summary>
    private bool AudioStarted;
    private bool Initialized;
    private bool Released;
    /// <summary>
    /// Last value passed to SetGameplay, so ApplyCoverage toggles gameplay only when GameplayActive
    /// actually changes.
    /// </summary>
    private bool ContactsActive;
    /// <summary>
    /// Line-check callback supplied to Initialize and invoked with the source transform plus the
    /// native line-check arguments. It is set only while Initialize runs.
    /// </summary>
    private NativeFlowSurfaceQuery Trace;
    private Mesh OwnedMesh;
    /// <summary>
    /// Hash bytes of the owned mesh, produced by AdoptMesh and included in the realized output.
    /// </summary>
    private byte[] RealizedMesh;
    /// <summary>
    /// Snapshot written once at the end of a successful Initialize and replayed by
    /// WriteRealizedOutput.
    /// </summary>
    private byte[] RealizedOutput;
    /// <summary>
    /// Root object for everything generated. It stays inactive until Initialize has captured and
    /// hidden its contents.
    /// </summary>
    protected GameObject Graph;
    protected readonly JALLETIXNativeResolver Source;
    protected readonly JalletixNativeFlowSettings Settings;
    protected readonly MeshRenderer Surface;
    /// <summary>
    /// Starts as the constructor's surface; subclasses replace it with the generated spline
    /// renderer or the first authored surface. Initialize binds it before any other renderer.
    /// </summary>
    protected MeshRenderer FluidSurface;
    /// <summary>
    /// Renderers under this object are left out of coverage material binding in Initialize.
    /// </summary>
    protected GameObject LandingRock;
    /// <summary>
    /// Written by the LineCheck prefix during Initialize; RayFlow reads its collider to learn
    /// whether the ray landed.
    /// </summary>
    protected RaycastHit LastHit;

    /// <summary>
    /// Called once from Initialize while this runtime is Active. Throwing FlowPlacementFailure
    /// makes Initialize dispose and return false instead of propagating.
    /// </summary>
    protected abstract void Generate(PropSpawner.SpawnData data);

    /// <summary>
    /// Called by SetGameplay after the shared triggers, colliders, emitters and sounds have been
    /// switched, so subclasses toggle their own native components in step.
    /// </summary>
    protected abstract void SetNativeGameplay(bool current);

    /// <summary>
    /// Writes the subclass's geometry into the realized output, right after the kind, form and
    /// profile bytes.
    /// </summary>
    protected abstract void WriteGeometry(BinaryWriter writer);

    /// <summary>
    /// Visual-only fluids have no provider, so every path reaching this property must first rule
    /// that behavior out.
    /// </summary>
    protected NativeFlowProvider Provider => NativeProvider ??
        throw new InvalidOperationException("Visual Only fluid has no native interaction provider.");

    /// <summary>
    /// One entry per distinct authored renderer holding its original shared materials, enabled flag
    /// and property blocks. Block is null and SlotBlocks is empty when the cover delay is zero,
    /// because then no coverage blocks overwrite them.
    /// </summary>
    private protected readonly List<(MeshRenderer Surface, Material[] Materials, bool Enabled, MaterialPropertyBlock Block, MaterialPropertyBlock[] SlotBlocks)>
        AuthoredSurfaces = [];
    /// <summary>
    /// Disposables from generated surface texture binding, disposed during Dispose.
    /// </summary>
    private readonly List<IDisposable> SurfaceBindings = [];
    /// <summary>
    /// Materials this runtime created and must destroy. Starts at capacity 4, grown by
    /// CloneMaterial.
    /// </summary>
    private readonly List<Material> OwnedMaterials = new(4);
    /// <summary>
    /// Maps each original shared material to its coverage clone and the channel returned by
    /// AdaptFlowMaterial, so renderers sharing a material also share one clone.
    /// </summary>
    private readonly Dictionary<Material, (Material Clone, int Channel)> BoundMaterials = [];
    /// <summary>
    /// Per renderer slot, the property block whose coverage channel ApplyCoverage rewrites each
    /// time it runs.
    /// </summary>
    private readonly List<(Renderer Renderer, int Slot, MaterialPropertyBlock Block, int Channel)> CoverageBlocks = [];
    /// <summary>
    /// Each captured renderer with its original forceRenderingOff value; renderers that started
    /// hidden stay hidden regardless of coverage.
    /// </summary>
    private readonly List<(Renderer Renderer, bool Hidden)> Renderers = [];
    /// <summary>
    /// One-shot sound handles recorded by the sound postfix while gameplay is active;
    /// SetGameplay(false) stops and clears them.
    /// </summary>
    private readonly List<SFX_Player.SoundEffectHandle> SoundHandles = [];
    private readonly List<ParticleSystem> Particles = [];
    private readonly List<AudioSource> Audio = [];
    private SFX_PlayOneShot[] Sfx = [];
    /// <summary>
    /// The Enabled flags in these arrays are the states seen at capture; SetGameplay only ever
    /// enables components that were enabled then.
    /// </summary>
    private (StatusEmitter Emitter, bool Enabled)[] Emitters = [];
    private (WaterfallTrigger Trigger, bool Enabled)[] Triggers = [];
    private WaterfallPusher[] Pushers = [];
    private (Collider Collider, bool Enabled)[] ContactTriggers = [];
    private readonly List<AudioLoop> Loops = [];
    private BakedVolumeLight[] Lights = [];
    /// <summary>
    /// Base emission multipliers per particle system, scaled by coverage. Filled only when the
    /// cover delay is above zero; otherwise empty.
    /// </summary>
    private (ParticleSystem Emitter, float Time, float Distance)[] Emission = [];
    /// <summary>
    /// Base volume per audio source, scaled by coverage. Filled only when fading.
    /// </summary>
    private (AudioSource Source, float Volume)[] AudioGains = [];
    /// <summary>
    /// Realtime lights with their base intensity, multiplied by coverage in ApplyCoverage.
    /// </summary>
    private readonly List<(Light Light, float Intensity)> RealtimeLights = [];

    protected NativeFlowRuntime(NativeFlowContract contract, JALLETIXNativeResolver source,
        JalletixNativeFlowSettings settings, MeshRenderer surface, GeneratedGeometryBudget budget)
    {
        Contract = contract;
        Source = source;
        Settings = settings;
        Surface = surface;
        FluidSurface = surface;
        Budget = budget;
        CoverDelaySeconds = contract.CoverDelaySeconds;
        // Water behavior resolves the water provider; any other non-visual behavior resolves the
        // lava provider.
        if (contract.Behavior != JalletixFluidBehavior.VisualOnly)
            NativeProvider = NativeResolverSourceCatalog.Flow(
                contract.Behavior == JalletixFluidBehavior.Water
                    ? JALLETIXNativeResolverKind.Water
                    : JALLETIXNativeResolverKind.Lava);
        // Create captures this renderer's state and later re-enables it, so a surface that starts
        // disabled or force-hidden is refused here.
        if (surface && (!surface.enabled || surface.forceRenderingOff))
            throw new ArgumentException("A native flow surface cannot be disabled or hidden.");
        // The remaining checks apply only to the ray and simulated spline source profiles; fluid
        // forms and authored surfaces return here.
        if (contract.Form != JalletixNativeResolverForm.Source ||
            contract.Profile == JalletixNativeFlowProfile.AuthoredSurface)
            return;
        // Each enabled output must have a prefab from settings or the provider. For example
        // GenerateSplash set with neither settings.Splash nor Provider.Splash throws. Lights are
        // checked against the provider alone because no settings prefab exists for them.
        if ((contract.HasLandingModel && !settings.EndRock && !Provider.EndRock) ||
            (settings.GenerateSplash && !settings.Splash && !Provider.Splash) ||
            (settings.GenerateAlongSpline && !settings.SpawnAlongSpline && !Provider.AlongSpline) ||
            (settings.SpawnLights && !Provider.Light))
            throw new ArgumentException("An enabled native flow output has no compatible prefab.");
        // Details use the settings list when one is given, else the provider's list; an empty
        // resolved list is refused while details are enabled.
        if (settings.GenerateDetails && (settings.DetailsAlongSpline ?? Provider.Details).Length == 0)
            throw new ArgumentException("Enabled flow details have no prefab.");
        // Water contacts are modeled on the provider's along-spline prefab, so that prefab is
        // validated before any generation.
        if (contract.HasWaterContacts)
            NativeFlowContract.ValidateWaterContact(Provider.AlongSpline);
        if (settings.EnablePusher)
        {
            // The pusher comes from the splash that will be spawned: the settings splash if set,
            // else the provider's, and none when splashes are off.
            var splash = settings.GenerateSplash
                ? settings.Splash ? settings.Splash : Provider.Splash
                : null;
            var pusher = splash ? splash.GetComponentInChildren<WaterfallPusher>(true) : null;
            // A pusher needs an SFX player and a sound: a settings override, its own sfx, or an
            // sfxs array holding exactly one non-null entry.
            if (!pusher || !pusher.sfx || (!settings.PusherSfx && !pusher.sfx.sfx &&
                    (pusher.sfx.sfxs is not { Length: 1 } || !pusher.sfx.sfxs[0])))
                throw new ArgumentException("Enabled waterfall pushing needs a splash with a native pusher and sound.");
        }
        // Ray waterfalls never spawn a light prefab, so requesting lights with that profile is
        // refused.
        if (contract.Profile == JalletixNativeFlowProfile.RayWaterfall && settings.SpawnLights)
            throw new ArgumentException("The ray waterfall profile has no native light sampling.");
    }

    internal NativeFlowContract Contract { get; }
    internal Transform SourceTransform => Source.transform;
    internal bool Ready => Initialized && !Released;

    /// <summary>
    /// True only after publication, while the transition targets shown and coverage is exactly 1.
    /// The contact and sound prefixes consult it to block native effects during fades.
    /// </summary>
    private bool GameplayActive => PublicationStart.HasValue &&
                               Transition.Target && Transition.Coverage == 1f && !Released;

    /// <summary>
    /// Builds the runtime without generating anything. It reserves one node for the graph, creates
    /// the inactive graph, takes over the authored surfaces and main surface, and links the
    /// source's lifetime component; any failure disposes the partial runtime before rethrowing.
    /// </summary>
    internal static NativeFlowRuntime Create(NativeFlowContract contract, JALLETIXNativeResolver source,
        JalletixNativeFlowSettings settings, MeshRenderer surface, GeneratedGeometryBudget budget,
        (MeshRenderer Surface, int Slot)[] surfaces, (Transform Frame, JalletixZoneVolume Volume)[] regions,
        Collider[] proxies, GameObject emitter, Transform biomeFrame)
    {
        // Fluid forms pick by behavior (lava zone, water zone, visual only) and source forms pick
        // by profile (ray, spline, authored surface); unknown values throw before anything is
        // reserved.
        NativeFlowRuntime runtime = contract.Form switch
        {
            JalletixNativeResolverForm.Fluid => contract.Behavior switch
            {
                JalletixFluidBehavior.Lava => new LavaZoneFlow(contract, source, settings, surface, budget),
                JalletixFluidBehavior.Water => new WaterZoneFlow(contract, source, settings, surface, budget),
                JalletixFluidBehavior.VisualOnly => new VisualZoneFlow(contract, source, settings, surface, budget),
                _ => throw new InvalidOperationException("The sealed fluid behavior is invalid.")
            },
            JalletixNativeResolverForm.Source => contract.Profile switch
            {
                JalletixNativeFlowProfile.RayWaterfall => new RayFlow(contract, source, settings, surface, budget),
                JalletixNativeFlowProfile.SimulatedSpline => new SplineFlow(contract, source, settings, budget),
                JalletixNativeFlowProfile.AuthoredSurface => new AuthoredSurfaceFlow(contract, source, settings,
                    budget, surfaces, regions, proxies),
                _ => throw new InvalidOperationException("The sealed native flow profile is invalid.")
            },
            _ => throw new InvalidOperationException("The sealed native flow form is invalid.")
        };
        try
        {
            // The single node covers the graph object created on the next line.
            budget.Reserve(runtime, 0, 1, 0, 0);
            runtime.Graph = new GameObject("__JALLETIX_NativeFlow");
            // Deactivated before parenting, so components added during generation do not wake
            // until Initialize has configured them.
            runtime.Graph.SetActive(false);
            runtime.Graph.transform.SetParent(source.transform, false);
            runtime.EmitterModel = emitter;
            runtime.BiomeFrame = biomeFrame;
            foreach (var (authoredSurface, slot) in surfaces)
            {
                // Multiple sealed overrides may target one fixed island renderer.
                // Store it once so shutdown restores the first hand-authored
                // block, state, and material set instead of cached copies.
                var recorded = false;
                foreach (var existing in runtime.AuthoredSurfaces)
                    if (existing.Surface == authoredSurface)
                    {
                        recorded = true;
                        break;
                    }

                if (recorded)
                    continue;

                MaterialPropertyBlock original = null;
                var originalSlots = Array.Empty<MaterialPropertyBlock>();
                // Property blocks are captured only when fading, since only the coverage path
                // overwrites them and Dispose only restores them then.
                if (contract.CoverDelaySeconds > 0f)
                {
                    original = new MaterialPropertyBlock();
                    authoredSurface.GetPropertyBlock(original);
                    // One block per material slot, so slot-specific overrides come back unchanged
                    // on disposal.
                    originalSlots = new MaterialPropertyBlock[
                        authoredSurface.sharedMaterials.Length];
                    for (var channel = 0; channel < originalSlots.Length; channel++)
                    {
                        originalSlots[channel] = new MaterialPropertyBlock();
                        authoredSurface.GetPropertyBlock(originalSlots[channel], channel);
                    }
                }

                runtime.AuthoredSurfaces.Add((authoredSurface, authoredSurface.sharedMaterials,
                    authoredSurface.enabled, original, originalSlots));
                // Authored surfaces stay hidden until ApplyCoverage decides to show them.
                authoredSurface.enabled = false;
            }

            if (surface)
            {
                // Both the renderer-wide block and slot 0 block are kept because RayFlow and
                // coverage binding may write either.
                runtime.InitialSurfaceProperties = new MaterialPropertyBlock();
                surface.GetPropertyBlock(runtime.InitialSurfaceProperties);
                runtime.InitialSurfaceSlotProperties = new MaterialPropertyBlock();
                surface.GetPropertyBlock(runtime.InitialSurfaceSlotProperties, 0);
                runtime.InitialSurfaceMaterial = surface.sharedMaterial;
                surface.enabled = false;
            }

            // Reuses an existing lifetime component on the source, so repeated runtimes for one
            // source share a single back-pointer.
            runtime.Lifetime = source.GetComponent<NativeFlowLifetime>() ??
                               source.gameObject.AddComponent<NativeFlowLifetime>();
            // From here the owner lookups resolve transforms under the graph to this runtime.
            runtime.Lifetime.Owner = runtime;
            return runtime;
        }
        catch (Exception primary)
        {
            try
            {
                // Dispose is written to tolerate partly built runtimes: it checks Graph, Surface
                // and EmitterModel before touching them.
                runtime.Dispose();
            }
            catch (Exception cleanup)
            {
                // If cleanup also fails, both exceptions travel together and the original is kept
                // first.
                throw new AggregateException("Native flow preparation and cleanup failed.",
                    primary, cleanup);
            }

            // A bare rethrow keeps the original stack trace when cleanup succeeded.
            throw;
        }
    }

    internal static bool TryGetSourceOwner(JALLETIXNativeResolver source, out NativeFlowRuntime owner)
    {
        // Unlike TryGetOwner, this does not require the graph to exist or to contain anything; it
        // only asks whether the source's lifetime component has an owner.
        var lifetime = source.GetComponent<NativeFlowLifetime>();
        owner = lifetime ? lifetime.Owner : null;
        return owner != null;
    }

    internal static bool TryGetOwner(Transform value, out NativeFlowRuntime owner)
    {
        // Searches parents including inactive ones, then accepts the owner only when
        // TransformOwnership.Contains places the value under the graph. Objects on the source
        // outside the graph do not count.
        var lifetime = value.GetComponentInParent<NativeFlowLifetime>(true);
        owner = lifetime ? lifetime.Owner : null;
        return owner != null && owner.Graph && TransformOwnership.Contains(owner.Graph.transform, value);
    }

    internal static bool IsOwnedComponent(Component value)
    {
        // The lifetime component itself counts as owned even though it sits on the source, outside
        // the graph.
        return value is NativeFlowLifetime || TryGetOwner(value.transform, out _);
    }

    /// <summary>
    /// Wider than TryGetOwner: also claims the main surface, any authored surface and renderers
    /// under the emitter model, none of which sit under the graph.
    /// </summary>
    internal static bool OwnsRenderer(Renderer renderer)
    {
        if (TryGetOwner(renderer.transform, out _))
            return true;
        var lifetime = renderer.GetComponentInParent<NativeFlowLifetime>(true);
        var owner = lifetime ? lifetime.Owner : null;
        if (owner == null)
            return false;
        if (owner.Surface == renderer)
            return true;
        foreach (var (authoredSurface, _, _, _, _) in owner.AuthoredSurfaces)
            if (authoredSurface == renderer)
                return true;
        return owner.EmitterModel &&
               TransformOwnership.Contains(owner.EmitterModel.transform, renderer.transform);
    }

    /// <summary>
    /// The main surface is claimed for slot 0 alone; other renderers match through the source's
    /// parallel SurfaceRenderers and SurfaceSlots lists at the same index.
    /// </summary>
    internal static bool OwnsSurfaceSlot(Renderer renderer, int slot)
    {
        var lifetime = renderer.GetComponentInParent<NativeFlowLifetime>(true);
        var owner = lifetime ? lifetime.Owner : null;
        if (owner == null)
            return false;
        if (owner.Surface == renderer)
            return slot == 0;

        for (var index = 0; index < owner.Source.SurfaceRenderers.Count; index++)
            if (owner.Source.SurfaceRenderers[index] == renderer &&
                owner.Source.SurfaceSlots[index] == slot)
                return true;
        return false;
    }

    /// <summary>
    /// Generates and captures the flow once. It returns true on success or if already initialized,
    /// false when generation reports FlowPlacementFailure, and throws for other errors after
    /// disposing. A disposed runtime cannot initialize.
    /// </summary>
    internal bool Initialize(PropSpawner.SpawnData data, NativeFlowSurfaceQuery trace)
    {
        if (Released)
            throw new InvalidOperationException("A retired native flow cannot initialize.");
        if (Initialized)
            return true;
        // Active is one static slot read by the patches, so a nested initialization would mix two
        // runtimes' line checks; it is refused instead.
        if (Active != null)
            throw new InvalidOperationException("Native flow initialization cannot reenter.");
        Trace = trace ?? throw new ArgumentNullException(nameof(trace));
        Active = this;
        try
        {
            // Checked before generation, since the generated geometry is computed once and the
            // source must not move afterwards.
            NativeFlowContract.ValidateStaticSource(SourceTransform);
            // While Active is set, native LineCheck calls and LavaRiver.Apply made during
            // generation are routed through the prefixes at the end of this class.
            Generate(data);
            // Capture runs before activation so particles and audio have playOnAwake cleared
            // before they could start.
            CapturePresentation();
            SetGameplay(false);
            foreach (var particle in Particles)
                particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            foreach (var source in Audio)
                source.Stop();
            // Coverage is applied before the graph becomes active, so renderers, emission and
            // volume already match the transition when it wakes.
            ApplyCoverage();
            Graph.SetActive(true);
            // The snapshot is taken after activation so any state set on enable is included. The
            // writer leaves the stream open so ToArray can read it after the writer is disposed.
            using (var realized = new MemoryStream())
            {
                using (var realizedOutput = new BinaryWriter(realized, Encoding.UTF8, true))
                    CaptureRealizedOutput(realizedOutput);
                RealizedOutput = realized.ToArray();
            }

            // With a cover delay, renderers get coverage material clones; without one, the fog
            // render runtime binds them directly.
            if (CoverDelaySeconds > 0f)
            {
                BindFlowRenderer(FluidSurface);
                foreach (var item in AuthoredSurfaces)
                    if (item.Surface != FluidSurface)
                        BindFlowRenderer(item.Surface);
                // Only enabled, initially visible renderers under active branches get coverage
                // clones, and the landing rock's renderers are excluded.
                foreach (var (bindingRenderer, hidden) in Renderers)
                    if (bindingRenderer != FluidSurface && bindingRenderer.enabled && !hidden &&
                        ActiveOutput(bindingRenderer.transform) &&
                        (!LandingRock ||
                         !TransformOwnership.Contains(LandingRock.transform, bindingRenderer.transform)))
                        BindFlowRenderer(bindingRenderer);
                // Run again so the coverage blocks created by binding receive the current coverage
                // value.
                ApplyCoverage();
            }
            else
            {
                NativeFogRenderRuntime.BindRenderer(FluidSurface);
                foreach (var item in AuthoredSurfaces)
                    if (item.Surface != FluidSurface)
                        NativeFogRenderRuntime.BindRenderer(item.Surface);
                foreach (var (bindingRenderer, _) in Renderers)
                    if (bindingRenderer != FluidSurface)
                        NativeFogRenderRuntime.BindRenderer(bindingRenderer);
            }

            Initialized = true;
            return true;
        }
        catch (FlowPlacementFailure)
        {
            // Placement failures are an expected outcome: the partial runtime is released and the
            // caller sees false instead of an exception.
            Dispose();
            return false;
        }
        catch (Exception primary)
        {
            try
            {
                Dispose();
            }
            catch (Exception cleanup)
            {
                throw new AggregateException("Native flow initialization and cleanup failed.",
                    primary, cleanup);
            }

            throw;
        }
        finally
        {
            // Cleared on every exit, so later native line checks and river applies outside
            // generation run normally.
            Active = null;
            Trace = null;
        }
    }

    /// <summary>
    /// Attaches the runtime to a publication and either its initial enabled state or a source
    /// command. The first call owns the start; later calls must bring an equal start and only newer
    /// command revisions change anything. Particles and audio restart only when the target actually
    /// flips.
    /// </summary>
    internal void AdoptPublication(HookedPropGeneration.FlowPresentationStart start,
        HookedPropGeneration.NativeSourceCommand command, int group, double now)
    {
        if (!Ready)
            throw new InvalidOperationException("Native flow publication requires completed geometry.");
        var wasActive = PublicationStart.HasValue;
        // Re-adopting with a different start throws, and a null or stale command is ignored once a
        // start is owned.
        if (PublicationStart is { } owningGeneration)
        {
            if (!owningGeneration.Equals(start))
                throw new InvalidOperationException(
                    $"Native flow generation start changed from revision {owningGeneration.Revision} to {start.Revision}.");
            if (command == null || command.Revision <= SourceCommandRevision)
                return;
        }

        PublicationStart = start;
        var previousTarget = Transition.Target;
        // Without a command the contract's initial state is used; coverage starts at 1 only when
        // the start restores the endpoint and the flow is initially enabled, otherwise it starts
        // at 0 and fades in.
        if (command == null)
            Transition.Adopt(Contract.InitiallyEnabled, start.RestoreEndpoint && Contract.InitiallyEnabled ? 1f : 0f,
                start.StartClock, CoverDelaySeconds, now);
        else
        {
            // The command adjusts the transition in place, which is why Transition is passed by
            // reference.
            command.Adopt(ref Transition, start, group, CoverDelaySeconds, now);
            SourceCommandRevision = command.Revision;
        }

        ApplyCoverage();
        // A repeated adoption that leaves the target unchanged must not restart particles or
        // audio.
        if (wasActive && previousTarget == Transition.Target)
            return;
        if (Transition.Target)
        {
            foreach (var particle in Particles)
                particle.Play(false);
            // Sources paused by ApplyCoverage resume where they were; the first start uses Play.
            foreach (var source in Audio)
                if (AudioStarted)
                    source.UnPause();
                else
                    source.Play();
            AudioStarted = true;
        }
        else if (Transition.Coverage > 0f)
        {
            foreach (var particle in Particles)
                particle.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        }
    }

    internal void Tick(double now)
    {
        // Nothing advances before publication or after release; ApplyCoverage runs only when
        // Transition.Tick reports a change.
        if (!Released && PublicationStart.HasValue && Transition.Tick(now))
            ApplyCoverage();
    }

    /// <summary>
    /// Forces the flow hidden and inert while keeping all generated objects, so the runtime stays
    /// Ready. Each step runs even if an earlier one fails, and the failures are thrown together
    /// afterwards.
    /// </summary>
    internal void Stop()
    {
        if (Released)
            return;
        Transition.Complete(false);
        List<Exception> failures = null;
        CleanupOperations.Capture(ref failures, () => SetGameplay(false));
        CleanupOperations.Capture(ref failures, ApplyCoverage);
        foreach (var particle in Particles)
            if (particle)
                CleanupOperations.Capture(ref failures, () => particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear));
        foreach (var source in Audio)
            if (source)
                CleanupOperations.Capture(ref failures, source.Stop);
        GeneratedGeometryBudget.ThrowFailures(failures);
    }

    private void ApplyCoverage()
    {
        // Outputs stay rendered while targeted or while a fade-out still has coverage left.
        var shouldRender = Transition.Target || Transition.Coverage > 0f;
        foreach (var (renderer, slot, block, channel) in CoverageBlocks)
            if (renderer)
            {
                // Coverage is written into each slot's block through the channel returned by
                // AdaptFlowMaterial, then reassigned, because a block edit has no effect until set
                // on the renderer.
                block.SetFloat(channel, Transition.Coverage);
                renderer.SetPropertyBlock(block, slot);
            }

        foreach (var (light, baseIntensity) in RealtimeLights)
            if (light)
                light.intensity = baseIntensity * Transition.Coverage;
        foreach (var (renderer, hidden) in Renderers)
            if (renderer)
                renderer.forceRenderingOff = !shouldRender || hidden;
        if (Surface)
            Surface.enabled = shouldRender;
        foreach (var (renderer, _, enabled, _, _) in AuthoredSurfaces)
            if (renderer)
                renderer.enabled = shouldRender && enabled;
        foreach (var (particle, time, distance) in Emission)
            if (particle)
            {
                var emission = particle.emission;
                // With a base rate of 20 per second and coverage 0.5, the multiplier becomes 10.
                emission.rateOverTimeMultiplier = time * Transition.Coverage;
                emission.rateOverDistanceMultiplier = distance * Transition.Coverage;
            }

        foreach (var (audioSource, baseVolume) in AudioGains)
            if (audioSource)
                audioSource.volume = baseVolume * Transition.Coverage;
        // Gameplay switches on only at full coverage of a published, shown flow; checking against
        // ContactsActive avoids repeating SetGameplay every tick.
        if (ContactsActive != GameplayActive)
            SetGameplay(GameplayActive);
        // Fully hidden flows clear their particles and pause audio, so the next show resumes it
        // with UnPause.
        if (!shouldRender)
        {
            foreach (var particle in Particles)
                particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            foreach (var source in Audio)
                source.Pause();
        }
    }

    /// <summary>
    /// Replaces each slot of the renderer with a coverage-capable clone and records a per-slot
    /// block for the coverage channel. It does nothing when fog rendering is unsupported; an empty
    /// slot or an unsupported material throws.
    /// </summary>
    private void BindFlowRenderer(Renderer renderer)
    {
        if (!NativeFogRenderRuntime.RenderingSupported)
            return;
        var materials = renderer.sharedMaterials;
        for (var slot = 0; slot < materials.Length; slot++)
        {
            var original = materials[slot];
            if (!original)
                throw new InvalidOperationException("Cover Delay requires a supported native flow material.");
            // Clones are made once per original material, so every renderer sharing a material
            // shares one clone and one channel.
            if (!BoundMaterials.TryGetValue(original, out var binding))
            {
                var shader = NativeFogRenderRuntime.CanonicalShader(original.shader);
                if (!NativeFogRenderRuntime.SupportsFlowMaterial(original))
                    throw new InvalidOperationException("Cover Delay requires a supported native flow material.");
                // A material this runtime already owns, such as one from ResolveMaterial, is
                // adapted in place instead of cloned again.
                var clone = OwnedMaterials.Contains(original) ? original : CloneMaterial(original);
                if (clone.shader != shader)
                {
                    // Keywords are read before the shader swap and written back after it, so the
                    // clone keeps its feature set under the canonical shader.
                    var keywords = clone.shaderKeywords;
                    clone.shader = shader;
                    clone.shaderKeywords = keywords;
                }

                binding = (clone, NativeFogRenderRuntime.AdaptFlowMaterial(clone));
                BoundMaterials.Add(original, binding);
            }

            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block, slot);
            // If the slot has no block of its own, the renderer-wide block is copied in, so
            // existing overrides carry into the per-slot block coverage will write.
            if (block.isEmpty)
                renderer.GetPropertyBlock(block);
            CoverageBlocks.Add((renderer, slot, block, binding.Channel));
            materials[slot] = binding.Clone;
        }

        // The edited array must be assigned back for the slot replacements to reach the renderer.
        renderer.sharedMaterials = materials;
    }

    /// <summary>
    /// Creates a runtime-owned copy that Dispose destroys. Capacity is doubled under checked
    /// arithmetic before the list fills, so an overflow throws rather than wrapping.
    /// </summary>
    private Material CloneMaterial(Material original)
    {
        if (OwnedMaterials.Count == OwnedMaterials.Capacity)
            OwnedMaterials.Capacity = checked(OwnedMaterials.Capacity * 2);
        var clone = new Material(original);
        OwnedMaterials.Add(clone);
        return clone;
    }

    /// <summary>
    /// Chooses the surface material. Custom mode returns the settings material after support
    /// checks. Otherwise the native recipe is required, and a settings material, if any, acts as an
    /// override payload whose values are copied onto a clone of the native material.
    /// </summary>
    protected Material ResolveMaterial(Material native)
    {
        var custom = Settings.Material;
        if (Contract.MaterialMode == JalletixFluidMaterialMode.Custom)
        {
            if (!custom)
                throw new ArgumentException("Custom fluid material is missing.");
            // Without fog rendering the custom material is used unchecked, since no shader adapter
            // is involved.
            if (!NativeFogRenderRuntime.RenderingSupported)
                return custom;
            if (!NativeFogRenderRuntime.SupportsMaterial(custom.shader))
                throw new ArgumentException(
                    $"Fluid material '{custom?.name}' has no admitted fog shader adapter. Choose a supported material or supply its adapter.");
            // Coverage needs a channel in the material, so a fading flow refuses a custom material
            // that lacks one.
            if (CoverDelaySeconds > 0f && !NativeFogRenderRuntime.SupportsFlowMaterial(custom))
                throw new ArgumentException(
                    $"Fluid material '{custom.name}' has no admitted coverage channel. Set Cover Delay to zero.");
            return custom;
        }
        // A null native material is how visual-only flows arrive here, so they need Custom mode.
        if (!native)
            throw new ArgumentException(
                "The fluid material role has no admitted native recipe. Choose Custom Material.");
        if (!custom)
            return native;
        JalletixNativeFlowSettings.ValidateMaterialOverridesPayload(custom);
        var shader = NativeFogRenderRuntime.CanonicalShader(native.shader);
        var overrideShader = custom.shader;
        // Equal property counts plus the per-name match below mean the override shader has exactly
        // the native properties, no more and no fewer.
        if (shader.GetPropertyCount() != overrideShader.GetPropertyCount())
            throw new ArgumentException("Material Overrides does not match the selected native recipe.");
        for (var index = 0; index < shader.GetPropertyCount(); index++)
        {
            var name = shader.GetPropertyName(index);
            var type = shader.GetPropertyType(index);
            var overrideIndex = overrideShader.FindPropertyIndex(name);
            if (overrideIndex < 0 || overrideShader.GetPropertyType(overrideIndex) != type)
                throw new ArgumentException("Material Overrides does not match the selected native recipe.");
            if (type == ShaderPropertyType.Texture)
            {
                var dimension = shader.GetPropertyTextureDimension(index);
                var texture = custom.GetTexture(name);
                // A missing texture is allowed; only an assigned texture must match the native
                // dimension.
                if (overrideShader.GetPropertyTextureDimension(overrideIndex) != dimension ||
                    (texture && texture.dimension != dimension))
                    throw new ArgumentException("Material Overrides has an incompatible texture dimension.");
            }

            if (type == ShaderPropertyType.Range)
            {
                var limits = shader.GetPropertyRangeLimits(index);
                var value = custom.GetFloat(name);
                // For a native range of 0 to 1, an override value of 1.5 throws.
                if (value < limits.x || value > limits.y)
                    throw new ArgumentException("Material Overrides exceeds a native property range.");
            }
        }

        var keywords = custom.shaderKeywords;
        var keywordSpace = shader.keywordSpace;
        // Every override keyword must exist in the native shader's keyword space, or the copy
        // would enable features the native recipe lacks.
        foreach (var keyword in keywords)
            if (!keywordSpace.FindKeyword(keyword).isValid)
                throw new ArgumentException("Material Overrides contains a keyword outside the selected native recipe.");
        // The result is an owned clone, so Dispose destroys it and BindFlowRenderer can adapt it
        // in place.
        var material = CloneMaterial(native);
        if (material.shader != shader)
            material.shader = shader;
        for (var index = 0; index < shader.GetPropertyCount(); index++)
        {
            var name = shader.GetPropertyName(index);
            switch (shader.GetPropertyType(index))
            {
                case ShaderPropertyType.Color:
                    material.SetColor(name, custom.GetColor(name));
                    break;
                case ShaderPropertyType.Vector:
                    material.SetVector(name, custom.GetVector(name));
                    break;
                case ShaderPropertyType.Float:
                case ShaderPropertyType.Range:
                    material.SetFloat(name, custom.GetFloat(name));
                    break;
                case ShaderPropertyType.Int:
                    material.SetInteger(name, custom.GetInteger(name));
                    break;
                case ShaderPropertyType.Texture:
                    material.SetTexture(name, custom.GetTexture(name));
                    // Scale and offset are copied with the texture so tiling matches the override
                    // material.
                    material.SetTextureScale(name, custom.GetTextureScale(name));
                    material.SetTextureOffset(name, custom.GetTextureOffset(name));
                    break;
                // Property types outside those handled here stop resolution rather than leaving a
                // value uncopied.
                default:
                    throw new InvalidOperationException("The native material property type is unsupported.");
            }
        }

        // Keywords go last, after the shader and properties are set.
        material.shaderKeywords = keywords;
        return material;
    }

    /// <summary>
    /// Walks the generated graph and emitter model once, configuring native components from
    /// settings and recording what coverage and gameplay will later switch. With a cover delay it
    /// refuses outputs that cannot fade: baked lights, destructive particle stop actions,
    /// non-looping audio.
    /// </summary>
    private void CapturePresentation()
    {
        Pushers = Graph.GetComponentsInChildren<WaterfallPusher>(true);
        foreach (var pusher in Pushers)
        {
            pusher.fallTime = Settings.PusherFallTime;
            pusher.knockback = Settings.PusherKnockback;
            pusher.downwardKnockback = Settings.PusherDownwardKnockback;
            pusher.cooldown = Settings.PusherCooldown;
            // Pushers exist whenever the splash prefab has them; they are kept active only when
            // pushing is enabled.
            pusher.gameObject.SetActive(Settings.EnablePusher);
            if (Settings.EnablePusher && Settings.PusherSfx)
                pusher.sfx.sfx = Settings.PusherSfx;
        }

        foreach (var renderer in Graph.GetComponentsInChildren<Renderer>(true))
            Renderers.Add((renderer, renderer.forceRenderingOff));
        if (EmitterModel)
            foreach (var renderer in EmitterModel.GetComponentsInChildren<Renderer>(true))
                Renderers.Add((renderer, renderer.forceRenderingOff));
        Graph.GetComponentsInChildren(true, Particles);
        if (EmitterModel)
            foreach (var particle in EmitterModel.GetComponentsInChildren<ParticleSystem>(true))
                Particles.Add(particle);
        // Systems under inactive branches are dropped, so they are never played or faded.
        Particles.RemoveAll(particle => !ActiveOutput(particle.transform));
        foreach (var particle in Particles)
        {
            var main = particle.main;
            // Coverage stops and restarts these systems, so any stop action other than None is
            // refused.
            if (main.stopAction != ParticleSystemStopAction.None)
                throw new InvalidOperationException("Native flow particles have an unsupported destructive stop action.");
            // Playback starts only from AdoptPublication.
            main.playOnAwake = false;
        }

        Lights = Graph.GetComponentsInChildren<BakedVolumeLight>(true);
        var fading = CoverDelaySeconds > 0f;
        if (fading)
        {
            // Baked volume lights have no intensity to fade, so an enabled one on an active branch
            // blocks a cover delay.
            foreach (var light in Lights)
                if (light.enabled && ActiveOutput(light.transform))
                    throw new InvalidOperationException("Baked flow lighting cannot fade. Set Cover Delay to zero.");
            Emission = new (ParticleSystem Emitter, float Time, float Distance)[Particles.Count];
            for (var index = 0; index < Particles.Count; index++)
            {
                // A non-null message describes why this particle system cannot be faded and
                // becomes the exception text.
                var issue = JalletixAuthoringValueContract.ParticleTransitionFailure(Particles[index]);
                if (issue != null)
                    throw new InvalidOperationException(issue);
                Emission[index] = (Particles[index], Particles[index].emission.rateOverTimeMultiplier,
                    Particles[index].emission.rateOverDistanceMultiplier);
            }
        }

        // Graph lights that are not realtime are rejected when fading and otherwise left alone.
        // Emitter model lights are recorded without this check.
        foreach (var light in Graph.GetComponentsInChildren<Light>(true))
            if (light.bakingOutput.lightmapBakeType != LightmapBakeType.Realtime)
            {
                if (fading)
                    throw new InvalidOperationException("Cover Delay requires realtime flow lights.");
            }
            else
                RealtimeLights.Add((light, light.intensity));
        if (EmitterModel)
            foreach (var light in EmitterModel.GetComponentsInChildren<Light>(true))
                RealtimeLights.Add((light, light.intensity));
        Graph.GetComponentsInChildren(true, Audio);
        if (EmitterModel)
            foreach (var source in EmitterModel.GetComponentsInChildren<AudioSource>(true))
                Audio.Add(source);
        // Disabled sources and those under inactive branches are neither played nor faded.
        Audio.RemoveAll(source => !source.enabled || !ActiveOutput(source.transform));
        foreach (var source in Audio)
            source.playOnAwake = false;
        Graph.GetComponentsInChildren(true, Loops);
        if (EmitterModel)
            foreach (var loop in EmitterModel.GetComponentsInChildren<AudioLoop>(true))
                Loops.Add(loop);
        Loops.RemoveAll(loop => !loop.enabled || !ActiveOutput(loop.transform));
        // Fading audio needs looping sources, because coverage drives volume over time instead of
        // replaying clips.
        if (fading)
        {
            AudioGains = new (AudioSource Source, float Volume)[Audio.Count];
            for (var index = 0; index < Audio.Count; index++)
            {
                if (!Audio[index].loop)
                    throw new InvalidOperationException("Cover Delay requires looping flow audio.");
                AudioGains[index] = (Audio[index], Audio[index].volume);
            }

            foreach (var loop in Loops)
            {
                // AudioLoop components are disabled when fading; their source takes the loop's
                // volume as its fade base and the loop's pitch is applied directly.
                loop.enabled = false;
                for (var index = 0; index < AudioGains.Length; index++)
                    if (AudioGains[index].Source == loop.loop)
                    {
                        AudioGains[index] = (loop.loop, loop.volume);
                        loop.loop.pitch = loop.pitch;
                        break;
                    }
            }
        }

        var contacts = new List<(Collider, bool)>();
        // Every graph collider with its enabled state, so SetGameplay can hold them off until
        // gameplay is active.
        foreach (var collider in Graph.GetComponentsInChildren<Collider>(true))
            contacts.Add((collider, collider.enabled));
        ContactTriggers = contacts.ToArray();
        Sfx = Graph.GetComponentsInChildren<SFX_PlayOneShot>(true);
        foreach (var sound in Sfx)
        {
            // A single-entry sfxs array is moved into sfx; more than one entry throws, and zero
            // entries with sfx set are accepted.
            if (sound.sfxs.Length == 1)
            {
                sound.sfx = sound.sfxs[0];
                sound.sfxs = Array.Empty<SFX_Instance>();
            }

            if (sound.sfxs.Length != 0)
                throw new InvalidOperationException("Native flow SFX needs one owned native sound handle.");
            // Stopping on disable ties the sound to SetGameplay, which disables these components
            // when gameplay turns off.
            sound.stopOnDisable = true;
            sound.playOnEnable = sound.playOnStart = false;
        }

        var emitters = Graph.GetComponentsInChildren<StatusEmitter>(true);
        Emitters = new (StatusEmitter, bool)[emitters.Length];
        for (var index = 0; index < emitters.Length; index++)
            Emitters[index] = (emitters[index], emitters[index].enabled);
        var triggers = Graph.GetComponentsInChildren<WaterfallTrigger>(true);
        Triggers = new (WaterfallTrigger, bool)[triggers.Length];
        for (var index = 0; index < triggers.Length; index++)
        {
            var trigger = triggers[index];
            Triggers[index] = (trigger, trigger.enabled);
            // Triggers take force, drag and ragdoll values from settings before gameplay enables
            // them.
            trigger.force = Settings.WaterForce;
            trigger.drag = Settings.WaterDrag;
            trigger.ragdoll = Settings.WaterRagdoll;
            trigger.ragdollLength = Settings.WaterRagdollLength;
        }
    }

    /// <summary>
    /// Walks up from the value toward the graph or source, returning false at the first object
    /// whose own active flag is off. The stopping points are not tested, so the graph's own
    /// inactive state during capture does not exclude anything.
    /// </summary>
    private bool ActiveOutput(Transform value)
    {
        while (value != Graph.transform && value != SourceTransform)
        {
            if (!value.gameObject.activeSelf)
                return false;
            value = value.parent;
        }

        return true;
    }

    /// <summary>
    /// Switches gameplay components on or off, never enabling one that was disabled at capture.
    /// When switching off it also stops recorded one-shot sounds, clears the list and throws any
    /// collected stop failures.
    /// </summary>
    private void SetGameplay(bool value)
    {
        ContactsActive = value;
        foreach (var (trigger, enabled) in Triggers)
            if (trigger)
                trigger.enabled = value && enabled;
        foreach (var (collider, enabled) in ContactTriggers)
            if (collider)
                collider.enabled = value && enabled;
        // AudioLoop components follow gameplay only without a cover delay; with one they stay
        // disabled and coverage drives their source's volume.
        if (CoverDelaySeconds == 0f)
            foreach (var loop in Loops)
                if (loop)
                    loop.enabled = value;
        foreach (var pusher in Pushers)
            if (pusher)
                pusher.enabled = value && Settings.EnablePusher;
        foreach (var (emitter, enabled) in Emitters)
            if (emitter)
                emitter.enabled = value && enabled;
        foreach (var sound in Sfx)
            if (sound)
                sound.enabled = value;
        // Subclasses switch their native zones or contact modifiers after the shared components.
        SetNativeGameplay(value);
        if (!value)
        {
            List<Exception> failures = null;
            foreach (var handle in SoundHandles)
                CleanupOperations.Capture(ref failures, () => StopSound(handle));
            SoundHandles.Clear();
            GeneratedGeometryBudget.ThrowFailures(failures);
        }
    }

    /// <summary>
    /// Called during Dispose after the graph is destroyed; subclasses re-enable inputs they
    /// switched off during generation.
    /// </summary>
    protected virtual void ReleaseNativeInputs()
    {
    }

    /// <summary>
    /// Stops a native sound handle even when its player has been destroyed. A destroyed player
    /// compares false to Unity's null check but is still a live reference, so the handle is
    /// reported stopped to it directly before the source and handle are unlinked.
    /// </summary>
    internal static void StopSound(SFX_Player.SoundEffectHandle handle)
    {
        var source = handle.source;
        if (source == null)
            return;
        if (source.player)
        {
            source.StopPlaying();
            return;
        }

        if (source.player is not null)
            source.player.OnStopped(handle);
        if (source.source)
            source.source.Stop();
        source.isPlaying = false;
        source.handle = null;
        handle.source = null;
    }

    protected GameObject Clone(GameObject prefab, string name)
    {
        // Instantiated under the graph keeping the prefab's local transform, so it stays inactive
        // until the graph activates.
        var value = Object.Instantiate(prefab, Graph.transform, false);
        value.name = name;
        return value;
    }

    /// <summary>
    /// Makes one water contact. A decoration with no settings prefab, or a settings prefab that
    /// already has a WaterfallTrigger, is cloned directly. Otherwise a capsule trigger copied from
    /// the provider's along-spline prefab is built and configured, and for decorations the settings
    /// prefab is added under it as a visual child.
    /// </summary>
    protected GameObject WaterContact(string name, bool decoration)
    {
        var prefab = Settings.SpawnAlongSpline;
        if (decoration && (!prefab || prefab.GetComponent<WaterfallTrigger>()))
        {
            var source = prefab ? prefab : Provider.AlongSpline;
            NativeFlowContract.ValidateWaterContact(source);
            return Clone(source, name);
        }

        var sourceContact = Provider.AlongSpline;
        // The provider prefab's capsule gives shape and size; the layer and scale come from its
        // object.
        var sourceCollider = sourceContact.GetComponent<CapsuleCollider>();
        var contact = new GameObject(name);
        contact.transform.SetParent(Graph.transform, false);
        contact.layer = sourceContact.layer;
        contact.transform.localScale = sourceContact.transform.localScale;
        var collider = contact.AddComponent<CapsuleCollider>();
        collider.isTrigger = true;
        collider.center = sourceCollider.center;
        collider.direction = sourceCollider.direction;
        collider.height = sourceCollider.height;
        collider.radius = sourceCollider.radius;
        ConfigureWaterContact(contact);
        if (decoration)
        {
            var detail = Object.Instantiate(prefab, contact.transform, false);
            detail.SetActive(true);
        }

        return contact;
    }

    protected int ContactSampleNodes()
    {
        // Nodes per along-spline sample. Without water contacts it is the contract's count, else
        // the provider's, when along-spline output is on, and 0 otherwise. With water contacts and
        // no along-spline output, the single built contact counts as 1.
        if (!Contract.HasWaterContacts)
            return Settings.GenerateAlongSpline ? Contract.AlongSplineNodes ?? Provider.AlongSplineNodes : 0;
        if (!Settings.GenerateAlongSpline)
            return 1;
        // With no settings prefab the provider prefab is cloned, so its node count applies.
        if (!Settings.SpawnAlongSpline)
            return Provider.AlongSplineNodes;
        // A settings prefab with its own trigger is cloned as is; otherwise it sits under a built
        // contact, adding one node. A contract count of 3 gives 4.
        return (Settings.SpawnAlongSpline.GetComponent<WaterfallTrigger>()
            ? 0
            : 1) + Contract.AlongSplineNodes!.Value;
    }

    /// <summary>
    /// Adds a disabled WaterfallTrigger and StatusEmitter copied from the provider's along-spline
    /// prefab, then enables both. The graph is still inactive, and SetGameplay later decides
    /// whether they run.
    /// </summary>
    protected void ConfigureWaterContact(GameObject contact)
    {
        contact.layer = Provider.AlongSpline.layer;
        var trigger = contact.AddComponent<WaterfallTrigger>();
        trigger.enabled = false;
        trigger.force = Settings.WaterForce;
        trigger.drag = Settings.WaterDrag;
        trigger.ragdoll = Settings.WaterRagdoll;
        trigger.ragdollLength = Settings.WaterRagdollLength;
        var source = Provider.AlongSpline.GetComponent<StatusEmitter>();
        var emitter = contact.AddComponent<StatusEmitter>();
        emitter.enabled = false;
        emitter.statusType = source.statusType;
        emitter.amount = source.amount;
        emitter.radius = source.radius;
        emitter.outerFade = source.outerFade;
        emitter.innerFade = source.innerFade;
        emitter.minAmount = source.minAmount;
        emitter.tickTime = source.tickTime;
        emitter.extraWarningTime = source.extraWarningTime;
        emitter.randomStart = source.randomStart;
        emitter.inZoneWarning = source.inZoneWarning;
        // Overlap prevention is cleared on the copy so generated contacts do not compete through a
        // shared identifier.
        emitter.preventOverlap = false;
        emitter.overlapIdentifier = string.Empty;
        trigger.enabled = true;
        emitter.enabled = true;
    }

    /// <summary>
    /// Copies every contact setting field by field. Additional modifiers are rebuilt into a new
    /// list, so later edits to the target never touch the provider's modifiers.
    /// </summary>
    protected static void CopyContact(CollisionModifier source, CollisionModifier target)
    {
        target.applyEffects = source.applyEffects;
        target.applyPetrify = source.applyPetrify;
        target.statusType = source.statusType;
        target.damage = source.damage;
        target.cooldown = source.cooldown;
        target.knockback = source.knockback;
        target.knockbackOnlyWhenStanding = source.knockbackOnlyWhenStanding;
        target.ragdolledKnockback = source.ragdolledKnockback;
        target.knockbackTowardsFwdVector = source.knockbackTowardsFwdVector;
        target.additionalMods = new List<CollisionMod>(source.additionalMods.Count);
        foreach (var modifier in source.additionalMods)
            target.additionalMods.Add(new CollisionMod
            {
                statusType = modifier.statusType,
                amount = modifier.amount,
                knockback = modifier.knockback
            });
        target.useBounceCoroutine = source.useBounceCoroutine;
        target.standable = source.standable;
        target.preventFallDamageIfKnockback = source.preventFallDamageIfKnockback;
        target.superBouncePow = source.superBouncePow;
        target.sinceGroundedOffset = source.sinceGroundedOffset;
        target.bounceDotMinimum = source.bounceDotMinimum;
        target.staminaBackOnBounce = source.staminaBackOnBounce;
    }

    protected void Reserve(int instances, int nodes, int meshes, long bytes)
    {
        Budget.Reserve(this, instances, nodes, meshes, bytes);
    }

    /// <summary>
    /// Takes ownership of the mesh for destruction in Dispose and stores its hash for the realized
    /// output. The byte count reported by the hasher replaces the budget's mesh bytes for this
    /// runtime.
    /// </summary>
    protected void AdoptMesh(Mesh mesh)
    {
        OwnedMesh = mesh;
        RealizedMesh = VisualFingerprintWriter.HashGeneratedPropMesh(
            mesh,
            67108864L,
            out var meshBytes);
        Budget.SetMeshBytes(this, meshBytes);
    }

    internal void AttachGeneratedSurface(IDisposable binding)
    {
        SurfaceBindings.Add(binding);
    }

    /// <summary>
    /// Writes the snapshot captured during Initialize, prefixed by its length, so readers can skip
    /// it whole.
    /// </summary>
    internal void WriteRealizedOutput(BinaryWriter writer)
    {
        if (!Ready)
            throw new InvalidOperationException("Native flow output is not complete.");
        writer.Write(RealizedOutput.Length);
        writer.Write(RealizedOutput);
    }

    /// <summary>
    /// Realized output layout: a header string, kind, form and profile bytes, subclass geometry, an
    /// optional surface mesh and material hash pair after a presence flag, the length-prefixed mesh
    /// hash (0 when none), the length-prefixed graph hierarchy hash, each baked light's values, and
    /// finally the trigger, emitter and pusher counts.
    /// </summary>
    private void CaptureRealizedOutput(BinaryWriter writer)
    {
        writer.Write("JALLETIX/NativeFlowRealized/v2");
        writer.Write((byte)Contract.Kind);
        writer.Write((byte)Contract.Form);
        writer.Write((byte)Contract.Profile);
        WriteGeometry(writer);
        writer.Write(Surface ? true : false);
        // Surface hashes are written only when the presence flag just written is true.
        if (Surface)
        {
            writer.Write(VisualFingerprintWriter.HashSerializedObject(Surface.GetComponent<MeshFilter>().sharedMesh,
                "JALLETIX/FlowRealizedSurfaceMesh/v1"));
            writer.Write(VisualFingerprintWriter.HashSerializedObject(Surface.sharedMaterial,
                "JALLETIX/FlowRealizedSurfaceMaterial/v1"));
        }

        writer.Write(RealizedMesh?.Length ?? 0);
        if (RealizedMesh != null)
            writer.Write(RealizedMesh);
        var hierarchy = DeterministicObjectIdentity.HashObjectHierarchy(
            Graph.transform,
            "JALLETIX/NativeFlowRealizedGraph/v1");
        writer.Write(hierarchy.Length);
        writer.Write(hierarchy);
        foreach (var light in Lights)
        {
            ManifestEncoding.WriteVector(writer, light.transform.position);
            writer.Write((int)light.mode);
            ManifestEncoding.WriteColor(writer, light.color);
            NativeFlowProvider.WriteScalars(writer, light.intensity, light.radius, light.falloff,
                light.coneFalloff, light.coneSize);
        }

        writer.Write(Triggers.Length);
        writer.Write(Emitters.Length);
        writer.Write(Pushers.Length);
    }

    /// <summary>
    /// Releases everything and restores the source's renderers. Released is set first, so repeated
    /// calls return immediately and Ready turns false. Each step is captured separately and all
    /// failures are thrown together after the budget is released.
    /// </summary>
    public void Dispose()
    {
        if (Released)
            return;
        Released = true;
        Transition.Complete(false);
        List<Exception> failures = null;
        // Gameplay turns off first, so no contact or sound fires while objects are being torn
        // down.
        CleanupOperations.Capture(ref failures, () => SetGameplay(false));
        foreach (var source in Audio)
            if (source)
                CleanupOperations.Capture(ref failures, source.Stop);
        // With a graph, its whole subtree is retired at once; without one, the recorded renderers
        // are retired individually.
        if (Graph)
            CleanupOperations.Capture(ref failures, () => NativeFogRenderRuntime.RetireRoot(Graph));
        else
            foreach (var (bindingRenderer, _) in Renderers)
                CleanupOperations.Capture(ref failures, () => NativeFogRenderRuntime.RetireRenderer(bindingRenderer));
        if (Surface != null)
            CleanupOperations.Capture(ref failures, () => NativeFogRenderRuntime.RetireRenderer(Surface));
        if (EmitterModel)
            CleanupOperations.Capture(ref failures, () => NativeFogRenderRuntime.RetireRoot(EmitterModel));
        // Owned materials are retired from fog rendering here and destroyed only near the end,
        // after renderers no longer reference them.
        foreach (var material in OwnedMaterials)
            CleanupOperations.Capture(ref failures, () => NativeFogRenderRuntime.RetireMaterial(material));
        foreach (var surface in AuthoredSurfaces)
            if (surface.Surface)
            {
                CleanupOperations.Capture(ref failures, () => NativeFogRenderRuntime.RetireRenderer(surface.Surface));
                // The original material array, enabled flag and property blocks come back; blocks
                // only when they were captured, that is with a cover delay.
                CleanupOperations.Capture(ref failures, () => surface.Surface.sharedMaterials = surface.Materials);
                CleanupOperations.Capture(ref failures, () => surface.Surface.enabled = surface.Enabled);
                if (surface.Block != null)
                {
                    CleanupOperations.Capture(ref failures, () => surface.Surface.SetPropertyBlock(surface.Block));
                    for (var slot = 0; slot < surface.SlotBlocks.Length; slot++)
                    {
                        // Copied so each lambda keeps its own slot index rather than the shared
                        // loop variable.
                        var retainedSlot = slot;
                        CleanupOperations.Capture(ref failures,
                            () => surface.Surface.SetPropertyBlock(surface.SlotBlocks[retainedSlot], retainedSlot));
                    }
                }
            }

        // Emitter model renderers outlive the graph, so their forceRenderingOff returns to the
        // value seen at capture.
        if (EmitterModel)
            foreach (var (bindingRenderer, hidden) in Renderers)
                if (bindingRenderer &&
                    TransformOwnership.Contains(EmitterModel.transform, bindingRenderer.transform))
                    CleanupOperations.Capture(ref failures, () => bindingRenderer.forceRenderingOff = hidden);

        foreach (var binding in SurfaceBindings)
            CleanupOperations.Capture(ref failures, binding.Dispose);
        SurfaceBindings.Clear();
        if (Graph)
        {
            // Deactivated before destruction so generated components disable while their
            // references still resolve.
            CleanupOperations.Capture(ref failures, () => Graph.SetActive(false));
            CleanupOperations.Capture(ref failures, () => Object.DestroyImmediate(Graph));
        }

        // Runs after the graph is gone, so re-enabled authored proxies cannot overlap generated
        // contacts.
        CleanupOperations.Capture(ref failures, ReleaseNativeInputs);
        if (OwnedMesh)
            CleanupOperations.Capture(ref failures, () => Object.DestroyImmediate(OwnedMesh));
        // Restored only when Create captured the surface state; the surface is re-enabled
        // regardless of coverage.
        if (Surface && InitialSurfaceProperties != null)
        {
            CleanupOperations.Capture(ref failures, () => Surface.SetPropertyBlock(InitialSurfaceProperties));
            CleanupOperations.Capture(ref failures, () => Surface.SetPropertyBlock(InitialSurfaceSlotProperties, 0));
            CleanupOperations.Capture(ref failures, () => Surface.sharedMaterial = InitialSurfaceMaterial);
            CleanupOperations.Capture(ref failures, () => Surface.enabled = true);
        }

        foreach (var material in OwnedMaterials)
            if (material)
                CleanupOperations.Capture(ref failures, () => Object.DestroyImmediate(material));
        OwnedMaterials.Clear();
        BoundMaterials.Clear();
        CoverageBlocks.Clear();
        // Detaching the owner stops the lookups and patches from resolving this runtime, while the
        // lifetime component stays on the source for reuse.
        if (Lifetime)
            Lifetime.Owner = null;
        Budget.Release(this);
        GeneratedGeometryBudget.ThrowFailures(failures);
    }

    /// <summary>
    /// Thrown from generation when the flow cannot be placed; Initialize turns it into a false
    /// result.
    /// </summary>
    protected sealed class FlowPlacementFailure : Exception;

    /// <summary>
    /// Turns hand-authored meshes into fluid: each listed slot gets a clone of the resolved
    /// material, and contacts come from authored regions or proxies, or from the meshes' own bounds
    /// or shapes.
    /// </summary>
    private sealed class AuthoredSurfaceFlow : NativeFlowRuntime
    {
        private readonly (MeshRenderer Surface, int Slot)[] Surfaces;
        private readonly (Transform Frame, JalletixZoneVolume Volume)[] Regions;
        private readonly Collider[] Proxies;
        private readonly List<CollisionModifier> Contacts = [];

        internal AuthoredSurfaceFlow(NativeFlowContract contract, JALLETIXNativeResolver source,
            JalletixNativeFlowSettings settings, GeneratedGeometryBudget budget,
            (MeshRenderer Surface, int Slot)[] surfaces,
            (Transform Frame, JalletixZoneVolume Volume)[] regions,
            Collider[] proxies)
            : base(contract, source, settings, null, budget)
        {
            Surfaces = surfaces;
            Regions = regions;
            Proxies = proxies;
            // The first listed surface becomes the coverage binding's primary renderer, so the
            // list must not be empty.
            FluidSurface = surfaces[0].Surface;
        }

        protected override void Generate(PropSpawner.SpawnData data)
        {
            var material = ResolveMaterial(Contract.Behavior == JalletixFluidBehavior.VisualOnly
                ? null
                : Provider.Material);
            foreach (var (surface, slot) in Surfaces)
            {
                var materials = surface.sharedMaterials;
                // A separate clone per slot lets each surface be adapted and destroyed
                // independently.
                materials[slot] = CloneMaterial(material);
                surface.sharedMaterials = materials;
            }

            switch (Contract.Behavior)
            {
                case JalletixFluidBehavior.VisualOnly:
                    return;
                case JalletixFluidBehavior.Water when Contract.ContactMode == JalletixFluidContactMode.Authored:
                    // One node per region plus one, and no instances, since regions are built from
                    // new objects rather than prefabs.
                    Reserve(0, 1 + Regions.Length, 0, 0);
                    foreach (var (frame, volume) in Regions)
                        CreateWaterRegion(frame, volume);
                    return;
                case JalletixFluidBehavior.Water:
                {
                    var bounds = Source.AuthoredSurfaceBounds();
                    // A flat mesh has zero size on one axis and cannot hold a box trigger, so
                    // automatic water contacts are refused.
                    if (bounds.size.x <= 0f || bounds.size.y <= 0f || bounds.size.z <= 0f)
                        throw new ArgumentException(
                            "Automatic fluid bounds need a three-dimensional mesh. Use authored contact regions.");
                    Reserve(0, 2, 0, 0);
                    CreateWaterRegion(SourceTransform, new JalletixZoneVolume(
                        JalletixZoneShape.Box, bounds.center, bounds.size, 0f));
                    return;
                }
                case JalletixFluidBehavior.Lava when Contract.ContactMode == JalletixFluidContactMode.Authored:
                    Reserve(0, 1 + Proxies.Length, 0, 0);
                    foreach (var proxy in Proxies)
                        CreateLavaContact(proxy.transform, proxy);
                    // Proxies are disabled after their shapes are copied, and ReleaseNativeInputs
                    // re-enables them on disposal.
                    foreach (var proxy in Proxies)
                        proxy.enabled = false;
                    return;
                case JalletixFluidBehavior.Lava:
                    Reserve(0, 1 + AuthoredSurfaces.Count, 0, 0);
                    foreach (var (surface, _, _, _, _) in AuthoredSurfaces)
                    {
                        // Each authored surface gets a mesh collider built from its own mesh.
                        var contact = Child(surface.transform, "LavaContact");
                        var collider = contact.AddComponent<MeshCollider>();
                        collider.sharedMesh = surface.GetComponent<MeshFilter>().sharedMesh;
                        AddLavaModifier(contact);
                    }
                    return;
                default:
                    throw new InvalidOperationException("The prepared fluid behavior is invalid.");
            }
        }

        /// <summary>
        /// Builds a trigger at the region centre with the frame's rotation and the region's box
        /// size or sphere radius, then makes it a water contact.
        /// </summary>
        private void CreateWaterRegion(Transform frame, JalletixZoneVolume volume)
        {
            var contact = Child(frame, "WaterContact");
            contact.transform.position = frame.TransformPoint(volume.Center);
            if (volume.Shape == JalletixZoneShape.Box)
            {
                var collider = contact.AddComponent<BoxCollider>();
                collider.isTrigger = true;
                collider.center = Vector3.zero;
                collider.size = volume.Size;
            }
            else
            {
                var collider = contact.AddComponent<SphereCollider>();
                collider.isTrigger = true;
                collider.center = Vector3.zero;
                collider.radius = volume.Radius;
            }
            ConfigureWaterContact(contact);
        }

        /// <summary>
        /// Copies the proxy's box, sphere, capsule or mesh shape into a new contact. Mesh copies
        /// are forced non-convex; any other collider type throws.
        /// </summary>
        private void CreateLavaContact(Transform frame, Collider proxy)
        {
            var contact = Child(frame, "LavaContact");
            switch (proxy)
            {
                case BoxCollider source:
                {
                    var collider = contact.AddComponent<BoxCollider>();
                    collider.center = source.center;
                    collider.size = source.size;
                    break;
                }
                case SphereCollider source:
                {
                    var collider = contact.AddComponent<SphereCollider>();
                    collider.center = source.center;
                    collider.radius = source.radius;
                    break;
                }
                case CapsuleCollider source:
                {
                    var collider = contact.AddComponent<CapsuleCollider>();
                    collider.center = source.center;
                    collider.radius = source.radius;
                    collider.height = source.height;
                    collider.direction = source.direction;
                    break;
                }
                case MeshCollider source:
                {
                    var collider = contact.AddComponent<MeshCollider>();
                    collider.sharedMesh = source.sharedMesh;
                    collider.convex = false;
                    collider.cookingOptions = source.cookingOptions;
                    break;
                }
                default:
                    throw new InvalidOperationException("The prepared lava contact proxy is unsupported.");
            }

            AddLavaModifier(contact);
        }

        /// <summary>
        /// New child of the graph placed at the frame's world pose.
        /// </summary>
        private GameObject Child(Transform frame, string name)
        {
            var value = new GameObject(name);
            value.transform.SetParent(Graph.transform, false);
            value.transform.SetPositionAndRotation(frame.position, frame.rotation);
            return value;
        }

        /// <summary>
        /// Effects start off and are switched by SetNativeGameplay.
        /// </summary>
        private void AddLavaModifier(GameObject contact)
        {
            contact.layer = Provider.Contact.gameObject.layer;
            var modifier = contact.AddComponent<CollisionModifier>();
            CopyContact(Provider.Contact, modifier);
            modifier.applyEffects = false;
            Contacts.Add(modifier);
        }

        protected override void SetNativeGameplay(bool current)
        {
            foreach (var contact in Contacts)
                if (contact)
                    contact.applyEffects = current && Provider.Contact.applyEffects;
        }

        protected override void WriteGeometry(BinaryWriter writer)
        {
            writer.Write(Surfaces.Length);
            foreach (var (surface, slot) in Surfaces)
            {
                writer.Write(slot);
                writer.Write(VisualFingerprintWriter.HashSerializedObject(surface.GetComponent<MeshFilter>().sharedMesh,
                    "JALLETIX/AuthoredFluidMesh/v1"));
                ManifestEncoding.WriteVector(writer, surface.transform.position);
                ManifestEncoding.WriteVector(writer, surface.transform.eulerAngles);
            }

            writer.Write(Contacts.Count);
            foreach (var contact in Contacts)
                NativeFlowProvider.WriteContact(writer, contact);
        }

        /// <summary>
        /// Undoes the proxy disabling done for authored lava contacts.
        /// </summary>
        protected override void ReleaseNativeInputs()
        {
            foreach (var proxy in Proxies)
                if (proxy)
                    proxy.enabled = true;
        }
    }

    /// <summary>
    /// Spline flow: a native lava river simulates the path during generation, then Apply turns the
    /// simulated frames into an extruded mesh, places the splash and end rock, and reserves budget
    /// for the samples.
    /// </summary>
    private sealed class SplineFlow : NativeFlowRuntime
    {
        /// <summary>
        /// Internal so the LavaRiver.Apply prefix can check the river it intercepts belongs to the
        /// active flow.
        /// </summary>
        internal LavaRiver River;
        private SplineContainer Container;
        private SplineExtrude Extrude;
        private CollisionModifier Contact;
        /// <summary>
        /// Node and instance counts known before simulation; Apply adds the per-sample outputs to
        /// them.
        /// </summary>
        private int InitialNodes;
        private int InitialInstances;
        private int AlongSplineNodes;
        private int[] DetailNodes = [];

        internal SplineFlow(NativeFlowContract contract, JALLETIXNativeResolver source,
            JalletixNativeFlowSettings settings, GeneratedGeometryBudget budget)
            : base(contract, source, settings, null, budget)
        {
        }

        protected override void Generate(PropSpawner.SpawnData data)
        {
            var material = ResolveMaterial(Contract.Behavior == JalletixFluidBehavior.VisualOnly
                ? null
                : Provider.Material);
            var details = Settings.GenerateDetails
                ? Settings.DetailsAlongSpline ?? Provider.Details
                : [];
            if (Settings.GenerateDetails && details.Length == 0)
                throw new InvalidOperationException("Enabled flow details have no prefab.");
            AlongSplineNodes = ContactSampleNodes();

            // Base nodes before sampling. With no landing model, splash, along-spline output,
            // lights or details this is 5 + 1 = 6.
            InitialNodes = 5 +
                            (Contract.HasLandingModel ? Contract.EndRockNodes ?? Provider.EndRockNodes : 1) +
                            (Settings.GenerateSplash ? Contract.SplashNodes ?? Provider.SplashNodes : 0) +
                            AlongSplineNodes +
                            (Settings.SpawnLights ? Provider.LightNodes : 0);
            DetailNodes = new int[details.Length];
            for (var index = 0; index < details.Length; index++)
            {
                DetailNodes[index] = Contract.DetailNodes(index) ??
                                     Provider.DetailNodes[index];
                // Checked addition, so a huge detail count throws instead of wrapping.
                InitialNodes = checked(InitialNodes + DetailNodes[index]);
            }

            // One instance per prefab template: landing rock, splash, along-spline contact, each
            // detail and the light.
            InitialInstances = (Contract.HasLandingModel ? 1 : 0) +
                               (Settings.GenerateSplash ? 1 : 0) +
                               (Contract.HasWaterContacts ||
                                Settings.GenerateAlongSpline ? 1 : 0) +
                               details.Length +
                               (Settings.SpawnLights ? 1 : 0);
            Reserve(InitialInstances, InitialNodes, 0, 0);

            River = Graph.AddComponent<LavaRiver>();
            // The river stays disabled; only its simulation during CheckCondition is used.
            River.enabled = false;
            River.spawnVel = Settings.SpawnVelocity;
            River.gravity = Settings.Gravity;
            River.wallStick = Settings.WallStick;
            River.drag = Settings.Drag;
            River.timeStep = Settings.TimeStep;
            River.maxSteps = Settings.MaxSteps;
            River.maxLength = Settings.MaxLength;
            River.prefDistancePerFrame = Settings.PreferredDistancePerFrame;
            River.stepsAlongSpline = Settings.StepsAlongSpline;
            River.spawnLights = Settings.SpawnLights;
            // The river needs an end object; without a landing model an empty Endpoint stands in.
            River.endRock = Contract.HasLandingModel
                ? LandingRock = Clone(Settings.EndRock ? Settings.EndRock : Provider.EndRock, "EndRock")
                : Child("Endpoint");
            if (Settings.GenerateSplash)
                River.splash = Clone(Settings.Splash ? Settings.Splash : Provider.Splash ? Provider.Splash :
                    throw new InvalidOperationException("The flow profile has no splash prefab."), "Splash");
            if (Contract.HasWaterContacts)
                River.spawnAlongSpline = WaterContact("AlongSpline", Settings.GenerateAlongSpline);
            else if (Settings.GenerateAlongSpline)
                River.spawnAlongSpline = Clone(Settings.SpawnAlongSpline ? Settings.SpawnAlongSpline : Provider.AlongSpline, "AlongSpline");
            // Detail templates are cloned into the graph so the river spawns copies of
            // runtime-owned objects.
            River.detailsAlongSpline = new GameObject[details.Length];
            for (var index = 0; index < details.Length; index++)
                River.detailsAlongSpline[index] = Clone(details[index], $"Detail{index}");
            if (Settings.SpawnLights)
            {
                if (!Provider.Light)
                    throw new InvalidOperationException("The flow profile has no light prefab.");
                Clone(Provider.Light, "BakedLight");
            }
            Child("BakedLights");
            Child("DetailObjects");
            Child("SpawnedObjects");

            var surface = Child("SplineMesh");
            surface.AddComponent<MeshFilter>();
            var renderer = surface.AddComponent<MeshRenderer>();
            FluidSurface = renderer;
            renderer.sharedMaterial = material;
            Container = surface.AddComponent<SplineContainer>();
            Extrude = surface.AddComponent<SplineExtrude>();
            Extrude.enabled = false;
            Extrude.Container = Container;
            Extrude.Sides = Settings.Sides;
            Extrude.Radius = Settings.Radius;
            Extrude.SegmentsPerUnit = Settings.SegmentsPerUnit;
            Extrude.Range = new Vector2(0f, 1f);
            Extrude.Capped = Settings.Capped;
            Extrude.RebuildOnSplineChange = false;
            // Lava spline meshes also act as contact: a mesh collider plus a copied modifier with
            // effects off until gameplay is active.
            if (Contract.Behavior == JalletixFluidBehavior.Lava)
            {
                surface.layer = Provider.Contact.gameObject.layer;
                surface.AddComponent<MeshCollider>();
                Contact = surface.AddComponent<CollisionModifier>();
                CopyContact(Provider.Contact, Contact);
                Contact.applyEffects = false;
            }

            ((CustomSpawnCondition)River).CheckCondition(data);
        }

        private GameObject Child(string name)
        {
            var value = new GameObject(name);
            value.transform.SetParent(Graph.transform, false);
            return value;
        }

        /// <summary>
        /// Called through the LavaRiver.Apply prefix. It needs at least two finite frames whose
        /// last one finds terrain within a short probe along its up axis; otherwise placement
        /// fails. It then builds the spline, sizes the extrusion, reserves the mesh and per-sample
        /// outputs, and binds the owned mesh.
        /// </summary>
        internal void Apply()
        {
            if (River.frames.Count < 2)
                throw new FlowPlacementFailure();
            var final = River.frames[River.frames.Count - 1];
            // Probes from 0.1 above to 0.2 below the final frame along its up vector, ignoring
            // triggers.
            var pooledHit = Trace(SourceTransform,
                final.position + final.up * 0.1f,
                final.position - final.up * 0.2f,
                HelperFunctions.LayerType.TerrainMap,
                0f,
                QueryTriggerInteraction.Ignore);
            if (!pooledHit.collider)
                throw new FlowPlacementFailure();
            var spline = new Spline();
            // The container sits at the world origin, so the world frame positions become knot
            // positions unchanged.
            Container.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            Container.Spline = spline;
            foreach (var frame in River.frames)
            {
                // Non-finite values or near-zero direction vectors make a knot rotation
                // meaningless, so placement fails.
                if (!UnityValueContract.Finite(frame.position) ||
                    !UnityValueContract.Finite(frame.forward) ||
                    !UnityValueContract.Finite(frame.up) ||
                    frame.forward.sqrMagnitude < 0.000001f ||
                    frame.up.sqrMagnitude < 0.000001f)
                    throw new FlowPlacementFailure();
                spline.Add(new BezierKnot(frame.position, Unity.Mathematics.float3.zero, Unity.Mathematics.float3.zero,
                    HelperFunctions.GetRotationWithUp(frame.forward, frame.up)), TangentMode.AutoSmooth);
            }

            for (var index = 0; index < spline.Count; index++)
            {
                var knot = spline[index];
                spline.SetKnot(index, new BezierKnot(knot.Position, knot.TangentIn, knot.TangentOut,
                    Quaternion.Euler(Vector3.left)), BezierTangent.Out);
            }

            var length = spline.GetLength();
            if (!float.IsFinite(length))
                throw new FlowPlacementFailure();
            // Segment count rounds up, with at least 1. For a length of 12.3 at 4 per unit, 49.2
            // becomes 50.
            var computedSegments = Math.Max(1d, Math.Ceiling(length * Settings.SegmentsPerUnit));
            if (computedSegments > int.MaxValue)
                throw new InvalidOperationException("Native flow extrusion exceeds its geometry budget.");
            var extrudeSettings = new ExtrudeSettings<UnityEngine.Splines.ExtrusionShapes.Circle>
            {
                SegmentCount = (int)computedSegments
            };
            SplineMesh.GetVertexAndIndexCount(Settings.Sides, extrudeSettings.SegmentCount,
                Settings.Capped, false, new Vector2(0f, 1f), out var vertexCount, out var indexCount);
            // Bytes assume 32 per vertex and 16-bit indices below 65535 vertices, else 32-bit. For
            // 1000 vertices and 3000 indices: 32000 + 6000 = 38000.
            var meshBytes = checked(vertexCount * 32L + indexCount * (vertexCount < 65535 ? 2L : 4L));
            var sampleCount = River.frames.Count;
            var instances = InitialInstances;
            var nodes = InitialNodes;
            void AddOutput(int prefabNodes, int count)
            {
                instances = checked(instances + count);
                nodes = checked(nodes + count * prefabNodes);
            }

            // One along-spline output per simulated sample.
            if (Contract.HasWaterContacts || Settings.GenerateAlongSpline)
                AddOutput(AlongSplineNodes, sampleCount);
            foreach (var detailNodes in DetailNodes)
                AddOutput(detailNodes, (sampleCount + Settings.StepsAlongSpline - 1) /
                                     Settings.StepsAlongSpline);
            if (Settings.SpawnLights)
                AddOutput(Provider.LightNodes, (sampleCount + 2) / 3);
            Reserve(instances, nodes, 1, meshBytes);
            var mesh = new Mesh { name = "JALLETIX Native Flow" };
            // Until AdoptMesh takes ownership, a failure destroys the new mesh here so nothing
            // leaks.
            try
            {
                Extrude.targetMesh = mesh;
                if (Contract.SurfaceTextures is { } automatic)
                    AttachGeneratedSurface(automatic.BindGenerated(FluidSurface,
                        0, mesh, BiomeFrame));
                AdoptMesh(mesh);
            }
            catch
            {
                Object.DestroyImmediate(mesh);
                throw;
            }
            // The renderer and, for lava, the collider must both use the owned mesh; otherwise
            // Dispose would destroy a mesh they are not showing.
            if (Extrude.GetComponent<MeshFilter>().sharedMesh != mesh ||
                (Contract.Behavior == JalletixFluidBehavior.Lava &&
                 Extrude.GetComponent<MeshCollider>().sharedMesh != mesh))
                throw new InvalidOperationException("Native flow renderer and collider do not share the owned mesh.");
            if (River.splash)
                River.splash.transform.position = final.position;
            // The end rock sits at the final frame facing along its up vector; the splash takes
            // only its position.
            River.endRock.transform.SetPositionAndRotation(final.position, Quaternion.LookRotation(final.up));
        }

        protected override void SetNativeGameplay(bool current)
        {
            if (Contact)
                Contact.applyEffects = current && Provider.Contact.applyEffects;
        }

        protected override void WriteGeometry(BinaryWriter writer)
        {
            writer.Write(River.frames.Count);
            foreach (var frame in River.frames)
            {
                ManifestEncoding.WriteVector(writer, frame.position);
                ManifestEncoding.WriteVector(writer, frame.forward);
                ManifestEncoding.WriteVector(writer, frame.up);
            }
            writer.Write(Contact ? true : false);
            if (Contact)
                NativeFlowProvider.WriteContact(writer, Contact);
        }
    }

    /// <summary>
    /// Ray waterfall: the native WaterFallConfig casts its ray during generation, and the landing
    /// point decides where the end rock, splash and capsule contact go and the surface's
    /// landing-height value.
    /// </summary>
    private sealed class RayFlow : NativeFlowRuntime
    {
        private WaterFallConfig Config;

        internal RayFlow(NativeFlowContract contract, JALLETIXNativeResolver source,
            JalletixNativeFlowSettings settings, MeshRenderer surface, GeneratedGeometryBudget budget)
            : base(contract, source, settings, surface, budget)
        {
        }

        protected override void Generate(PropSpawner.SpawnData data)
        {
            var material = ResolveMaterial(Provider.Material);
            // The material must expose the landing-height property that is written below.
            if (!material.HasProperty("_WorldPositionY"))
                throw new InvalidOperationException("The ray waterfall material has no native landing-height channel.");
            Surface.sharedMaterial = material;

            // One node for the graph child set plus the landing object, splash and contact nodes;
            // details are added next.
            var nodes = 1 +
                        (Contract.HasLandingModel ? Contract.EndRockNodes ?? Provider.EndRockNodes : 1) +
                        (Settings.GenerateSplash ? Contract.SplashNodes ?? Provider.SplashNodes : 0) +
                        ContactSampleNodes();
            var details = Settings.GenerateDetails
                ? Settings.DetailsAlongSpline ?? Provider.Details
                : [];
            for (var index = 0; index < details.Length; index++)
                nodes = checked(nodes + (Contract.DetailNodes(index) ??
                                         Provider.DetailNodes[index]));
            var components = (Contract.HasLandingModel ? 1 : 0) +
                             (Settings.GenerateSplash ? 1 : 0) +
                             (Contract.HasWaterContacts ||
                              Settings.GenerateAlongSpline ? 1 : 0) +
                             details.Length;
            Reserve(components, nodes, 0, 0);

            Config = Graph.AddComponent<WaterFallConfig>();
            Config.enabled = false;
            Config.mesh = Surface;
            Config.rayStart = Settings.RayStart;
            Config.rayEnd = Settings.RayEnd;
            if (Contract.HasLandingModel)
                Config.endRock = (LandingRock = Clone(
                    Settings.EndRock ? Settings.EndRock : Provider.EndRock, "EndRock")).transform;
            else
            {
                var pinnedEndpoint = new GameObject("Endpoint");
                pinnedEndpoint.transform.SetParent(Graph.transform, false);
                Config.endRock = pinnedEndpoint.transform;
            }

            ((CustomSpawnCondition)Config).CheckCondition(data);
            // No hit from the line-check prefix means the ray found no ground. Only the
            // authored-endpoint policy recovers, by moving the end rock to the endpoint and
            // writing its height into the renderer-wide block.
            if (!LastHit.collider)
            {
                if (Settings.LandingPolicy != JalletixNativeFlowLandingPolicy.AuthoredEndpoint)
                    throw new FlowPlacementFailure();
                Config.endRock.position = Settings.Endpoint.position;
                var block = new MaterialPropertyBlock();
                Surface.GetPropertyBlock(block);
                block.SetFloat("_WorldPositionY", Config.endRock.position.y);
                Surface.SetPropertyBlock(block);
            }

            var slotPresentationBlock = new MaterialPropertyBlock();
            Surface.GetPropertyBlock(slotPresentationBlock, 0);
            // The slot 0 block is updated only if it already holds values; an empty slot block
            // keeps falling back to the renderer-wide block.
            if (!slotPresentationBlock.isEmpty)
            {
                slotPresentationBlock.SetFloat("_WorldPositionY", Config.endRock.position.y);
                Surface.SetPropertyBlock(slotPresentationBlock, 0);
            }

            if (Settings.GenerateSplash)
            {
                var splash = Clone(Settings.Splash ? Settings.Splash : Provider.Splash, "Splash");
                splash.transform.position = Config.endRock.position;
                splash.SetActive(true);
            }

            if (Contract.HasWaterContacts)
            {
                var contact = WaterContact("WaterContact", Settings.GenerateAlongSpline);
                var start = Settings.RayStart.position;
                var end = Config.endRock.position;
                var collider = contact.GetComponent<CapsuleCollider>();
                // The capsule's direction index picks its local axis, which is then rotated to
                // point from ray start to landing point.
                var axis = collider.direction == 0 ? Vector3.right : collider.direction == 1 ? Vector3.up : Vector3.forward;
                contact.transform.SetPositionAndRotation((start + end) * 0.5f, Quaternion.FromToRotation(axis, end - start));
                collider.center = Vector3.zero;
                // Height is in local units, so distance is divided by the x scale and both caps
                // are added: distance 10, scale 2, radius 0.5 gives 5 + 1 = 6.
                collider.height = Vector3.Distance(start, end) / contact.transform.localScale.x + collider.radius * 2f;
                contact.SetActive(true);
            }

            if (Settings.GenerateDetails)
                foreach (var prefab in details)
                {
                    var detail = Clone(prefab, "FlowAudio");
                    detail.transform.position = SourceTransform.position;
                    detail.SetActive(true);
                }
        }

        protected override void SetNativeGameplay(bool current)
        {
        }

        protected override void WriteGeometry(BinaryWriter writer)
        {
            ManifestEncoding.WriteVector(writer, Config.rayStart.position);
            ManifestEncoding.WriteVector(writer, Config.rayEnd.position);
            ManifestEncoding.WriteVector(writer, Config.endRock.position);
            writer.Write(Config.mesh.GetComponent<MeshFilter>().sharedMesh ? true : false);
        }
    }

    /// <summary>
    /// Lava pool over a horizontal surface: the zone's bounds come from the contract volume, and
    /// Lava.Start is redirected to recompute them once the object is placed.
    /// </summary>
    private sealed class LavaZoneFlow : NativeFlowRuntime
    {
        private Lava Zone;

        internal LavaZoneFlow(NativeFlowContract contract, JALLETIXNativeResolver source,
            JalletixNativeFlowSettings settings, MeshRenderer surface, GeneratedGeometryBudget budget)
            : base(contract, source, settings, surface, budget)
        {
        }

        protected override void Generate(PropSpawner.SpawnData data)
        {
            Surface.sharedMaterial = ResolveMaterial(Provider.ZoneMaterial);
            var bounds = NativeResolverVolume.WorldBounds(SourceTransform, Contract.Volume);
            // The surface may tilt at most 0.01 degrees, and the volume and surface bounds must be
            // non-empty.
            if (Vector3.Angle(Surface.transform.up, Vector3.up) > 0.01f ||
                bounds.size.y <= 0f || Surface.bounds.size.x <= 0f || Surface.bounds.size.z <= 0f)
                throw new InvalidOperationException(
                    "Local Lava needs a horizontal surface with positive bounds.");
            // The graph sits at the volume's horizontal centre at the surface's height.
            Graph.transform.position = new Vector3(bounds.center.x, Surface.transform.position.y, bounds.center.z);
            Zone = Graph.AddComponent<Lava>();
            Zone.enabled = false;
            Zone.heatRate = Contract.HeatRate;
            Zone.heat = Contract.Heat;
            Zone.isKiln = Contract.IsKiln;
            Zone.height = bounds.size.y;
            Zone.bounds = bounds;
        }

        /// <summary>
        /// Called from the Lava.Start prefix in place of the native start, so bounds follow the
        /// source's placed transform.
        /// </summary>
        internal void SetPlacedBounds()
        {
            Zone.bounds = NativeResolverVolume.WorldBounds(SourceTransform, Contract.Volume);
        }

        /// <summary>
        /// Turning off stops the zone's coroutines and forgets hit players. Cooking visuals are
        /// cancelled only for items that no other active lava zone or campfire is still cooking.
        /// </summary>
        protected override void SetNativeGameplay(bool current)
        {
            if (!Zone)
                return;
            Zone.enabled = current;
            if (current)
                return;
            Zone.StopAllCoroutines();
            Zone.hitPlayers.Clear();
            if (Zone.itemToCookTime.Count == 0)
                return;
            var otherLavas = Object.FindObjectsByType<Lava>(FindObjectsInactive.Exclude,
                FindObjectsSortMode.None);
            foreach (var item in Zone.itemToCookTime.Keys)
            {
                if (!item)
                    continue;
                var referenced = false;
                foreach (var other in otherLavas)
                    if (other != Zone && other.isActiveAndEnabled &&
                        other.itemToCookTime.ContainsKey(item))
                    {
                        referenced = true;
                        break;
                    }
                if (!referenced)
                    foreach (var campfire in global::Campfire.ALL_CAMPFIRES)
                        if (campfire && campfire.currentlyCookingItem == item)
                        {
                            referenced = true;
                            break;
                        }
                if (!referenced)
                    item.cooking.CancelCookingVisuals();
            }
            Zone.itemToCookTime.Clear();
            Zone.itemToCookList.Clear();
            Zone.itemToRemoveList.Clear();
        }

        protected override void WriteGeometry(BinaryWriter writer)
        {
            var bounds = Zone.bounds;
            ManifestEncoding.WriteVector(writer, bounds.center);
            ManifestEncoding.WriteVector(writer, bounds.size);
            ManifestEncoding.WriteVector(writer, Zone.transform.position);
            NativeFlowProvider.WriteScalars(writer, Zone.heatRate, Zone.heat, Zone.height);
            writer.Write(Zone.isKiln);
        }
    }

    /// <summary>
    /// Water volume: a native water zone sized from the contract volume and tuned from the
    /// contract's movement definition.
    /// </summary>
    private sealed class WaterZoneFlow : NativeFlowRuntime
    {
        private WaterZone Zone;

        internal WaterZoneFlow(NativeFlowContract contract, JALLETIXNativeResolver source,
            JalletixNativeFlowSettings settings, MeshRenderer surface, GeneratedGeometryBudget budget)
            : base(contract, source, settings, surface, budget)
        {
        }

        protected override void Generate(PropSpawner.SpawnData data)
        {
            Surface.sharedMaterial = ResolveMaterial(Provider.ZoneMaterial);
            var bounds = NativeResolverVolume.WorldBounds(
                SourceTransform, Contract.Volume);
            Graph.transform.position = bounds.center;
            Zone = Graph.AddComponent<WaterZone>();
            Zone.enabled = false;
            Zone.waterPlane = Surface;
            Zone.waterDepth = bounds.size.y;
            Zone.zoneBounds = bounds;
            var definition = Contract.Definition;
            Zone.movementModifierShallow = definition.MovementShallow;
            Zone.movementModifierDeep = definition.MovementDeep;
            Zone.animModShallow = definition.AnimationShallow;
            Zone.animModDeep = definition.AnimationDeep;
            Zone.movementModifierJumping = definition.MovementJumping;
            Zone.jumpMultiplier = definition.JumpMultiplier;
            Zone.disableSprintJump = definition.DisableSprintJump;
        }

        /// <summary>
        /// Turning off clears the zone's tracked characters; each one's in-water value is reset
        /// unless another active zone still counts it as in water.
        /// </summary>
        protected override void SetNativeGameplay(bool current)
        {
            if (!Zone)
                return;
            Zone.enabled = current;
            if (current || Zone.trackedCharacters.Count == 0)
                return;
            var waterZones = Object.FindObjectsByType<WaterZone>(FindObjectsInactive.Exclude,
                FindObjectsSortMode.None);
            foreach (var character in Zone.trackedCharacters.Keys)
                if (character)
                {
                    var referenced = false;
                    foreach (var otherZone in waterZones)
                        if (otherZone != Zone && otherZone.isActiveAndEnabled &&
                            otherZone.trackedCharacters.TryGetValue(character, out var state) &&
                            state != WaterZone.InWaterState.NotInWater)
                        {
                            referenced = true;
                            break;
                        }
                    if (!referenced)
                        character.data.inWater = 0f;
                }

            Zone.trackedCharacters.Clear();
        }

        protected override void WriteGeometry(BinaryWriter writer)
        {
            ManifestEncoding.WriteVector(writer, Zone.zoneBounds.center);
            ManifestEncoding.WriteVector(writer, Zone.zoneBounds.size);
            NativeFlowProvider.WriteScalars(writer, Zone.movementModifierShallow,
                Zone.movementModifierDeep, Zone.animModShallow, Zone.animModDeep,
                Zone.movementModifierJumping, Zone.jumpMultiplier);
            writer.Write(Zone.disableSprintJump);
        }
    }

    /// <summary>
    /// Visual-only fluid: just the material, which ResolveMaterial accepts only in Custom mode
    /// because no native recipe is passed.
    /// </summary>
    private sealed class VisualZoneFlow : NativeFlowRuntime
    {
        internal VisualZoneFlow(NativeFlowContract contract, JALLETIXNativeResolver source,
            JalletixNativeFlowSettings settings, MeshRenderer surface, GeneratedGeometryBudget budget)
            : base(contract, source, settings, surface, budget)
        {
        }

        protected override void Generate(PropSpawner.SpawnData data)
        {
            Surface.sharedMaterial = ResolveMaterial(null);
        }

        protected override void SetNativeGameplay(bool current)
        {
        }

        protected override void WriteGeometry(BinaryWriter writer)
        {
        }
    }

    [HarmonyPatch(typeof(HelperFunctions), "LineCheck",
        new[] { typeof(Vector3), typeof(Vector3), typeof(HelperFunctions.LayerType), typeof(float),
            typeof(QueryTriggerInteraction) })]
    private static class FlowSurfacePatch
    {
        // Applies only while a runtime is initializing: the line check is answered by that
        // runtime's callback, the hit is stored in LastHit, and the original method is skipped.
        private static bool Prefix(Vector3 __0, Vector3 __1, HelperFunctions.LayerType __2,
            float __3, QueryTriggerInteraction __4, ref RaycastHit __result)
        {
            var active = Active;
            if (active == null)
                return true;
            __result = active.Trace(active.SourceTransform, __0, __1, __2, __3, __4);
            active.LastHit = __result;
            return false;
        }
    }

    [HarmonyPatch(typeof(LavaRiver), "Apply")]
    private static class FlowMeshPatch
    {
        private static bool Prefix(LavaRiver __instance)
        {
            // Only the active spline flow's own river is redirected; the object cast compares
            // references directly, so other rivers run their native Apply.
            if (Active is not SplineFlow { River: var river } flow || (object)river != __instance)
                return true;
            flow.Apply();
            return false;
        }
    }

    [HarmonyPatch(typeof(Lava), "Start")]
    private static class LavaBoundsPatch
    {
        private static bool Prefix(Lava __instance)
        {
            // Lava zones owned by a runtime skip their native start and take bounds from
            // SetPlacedBounds instead.
            if (!TryGetOwner(__instance.transform, out var owner) ||
                owner is not LavaZoneFlow runtime)
                return true;
            runtime.SetPlacedBounds();
            return false;
        }
    }

    [HarmonyPatch(typeof(WaterfallTrigger), "OnTriggerStay")]
    private static class WaterContactPatch
    {
        private static bool Prefix(WaterfallTrigger __instance)
        {
            // Owned triggers act only while their runtime's gameplay is active; unowned ones run
            // normally.
            return !TryGetOwner(__instance.transform, out var owner) || owner.GameplayActive;
        }
    }

    [HarmonyPatch(typeof(CollisionModifier), "Collide")]
    private static class LavaContactPatch
    {
        private static bool Prefix(CollisionModifier __instance)
        {
            return !TryGetOwner(__instance.transform, out var owner) || owner.GameplayActive;
        }
    }

    [HarmonyPatch(typeof(WaterfallPusher), "OnTriggerEnter")]
    private static class WaterPushPatch
    {
        private static bool Prefix(WaterfallPusher __instance)
        {
            return !TryGetOwner(__instance.transform, out var owner) || owner.GameplayActive;
        }
    }

    [HarmonyPatch(typeof(SFX_PlayOneShot), "PlayOneShot")]
    private static class FlowSoundPatch
    {
        private static bool Prefix(SFX_PlayOneShot __instance)
        {
            // Owned one-shot sounds play only while gameplay is active.
            return !TryGetOwner(__instance.transform, out var owner) || owner.GameplayActive;
        }

        private static void Postfix(SFX_PlayOneShot __instance)
        {
            // After an owned sound starts with a live source, its handle is recorded so
            // SetGameplay(false) can stop it. Handles whose source is gone are pruned first,
            // walking backwards so removal keeps indices valid.
            if (!TryGetOwner(__instance.transform, out var owner) || !owner.GameplayActive ||
                __instance.handle is not { source: not null } handle)
                return;
            for (var index = owner.SoundHandles.Count - 1; index >= 0; index--)
                if (owner.SoundHandles[index].source == null)
                    owner.SoundHandles.RemoveAt(index);
            owner.SoundHandles.Add(handle);
        }
    }
}
