/*
 * Validates every effect-zone authoring component found in a biome template graph and seals each
 * one into an immutable contract that is later checked against template or runtime copies.
 * CreateAll checks each zone's root, fog mode, volume, cover delay, occupancy hook and five
 * trigger lists (prop generation, fog, native source, actor source, prop interaction), maps every
 * trigger target to an index in the contract arrays passed in, and binds the zone's Zone-mode
 * effects so that each one has a single exclusive owner. Validate re-checks the template before
 * sealing. ResolveStable, ResolveGenerated and TryResolveGenerated compare a runtime instance
 * against the sealed values and return a ResolvedEffectZone. WriteManifest serializes the sealed
 * data in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
namespace JALLETIX.Library;
/// <summary>
/// Sealed record of one validated effect-zone component; the constructor is private, so instances
/// come only from CreateAll.
/// </summary>
internal sealed class EffectZoneAuthoringContract
{
private readonly AuthoringBindingOwner OwnerBinding;
private readonly ComponentBinding<JalletixEffectZoneAuthoring> ZoneBinding;
/// <summary>
/// GenerationActions comes from JalletixHookedPropGenerationSourceContract.ValidateActions, and
/// SameActions reads it index by index alongside TargetBindings.
/// </summary>
private readonly JalletixHookedPropGenerationSourceContract.Action[] GenerationActions;
/// <summary>
/// Holds one binding per PropTriggers entry in authoring order, created relative to the zone's own
/// binding root.
/// </summary>
private readonly ComponentBinding<JalletixHookedPropGenerationAuthoring>[] TargetBindings;
/// <summary>
/// EffectBindings and EffectIndices are parallel: EffectIndices[i] is the position, in the
/// EffectContracts array given to CreateAll, of the effect bound at EffectBindings[i].
/// </summary>
private readonly ComponentBinding<JalletixEffectAuthoring>[] EffectBindings;
private readonly int[] EffectIndices; private readonly JalletixZoneVolume Volume;
private readonly string OccupancyHook; private readonly JalletixEffectZoneEnvironmentFog EnvironmentFog;
private readonly bool LoopedValue;
private readonly FogAction[] FogActions;
/// <summary>
/// SameOwner is true when the fog zone shares this zone's source root; only then is the target
/// re-resolved under a runtime root, otherwise the authored source is compared directly.
/// </summary>
private readonly (ComponentBinding<JalletixFogZoneAuthoring> Binding, bool SameOwner)[] FogTargets;
/// <summary>
/// The first NativeSourceTriggers.Count entries are native resolver actions and the rest are actor
/// source actions. TargetIndex uses one combined index space: with 2 fog zones, 3 native sources
/// and 4 hazards, native source 1 gets 2+1=3, hazard 0 gets 2+3+0=5, and entity 2 gets 2+3+4+2=11.
/// </summary>
private readonly NativeSourceAction[] SourceActions;
private readonly (ComponentBinding<JALLETIXNativeResolver> Binding, bool SameOwner)[] NativeSourceTargets;
/// <summary>
/// One entry per ActorSourceTriggers element, parallel to the tail of SourceActions that follows
/// the native source entries.
/// </summary>
private readonly ActorTarget[] ActorTargets;
/// <summary>
/// InteractionActions and InteractionTargets are parallel; TargetIndex here is an index into the
/// PropInteractions array passed to CreateAll, not into the combined source index space.
/// </summary>
private readonly InteractionAction[] InteractionActions;
private readonly ActorTarget[] InteractionTargets;
/// <summary>
/// Taken from the component's Transition after JalletixAuthoringValueContract.TransitionFailure
/// accepted it.
/// </summary>
private readonly float CoverDelaySeconds;
internal IReadOnlyList<JalletixHookedPropGenerationSourceContract.Action> PropTriggers => GenerationActions;
internal IReadOnlyList<FogAction> FogTriggers => FogActions;
internal IReadOnlyList<NativeSourceAction> NativeSourceTriggers => SourceActions;
internal IReadOnlyList<InteractionAction> InteractionTriggers => InteractionActions;
/// <summary>
/// Equals the number of actor source entries stored after the native source entries in
/// SourceActions.
/// </summary>
internal int ActorSourceActionCount => ActorTargets.Length;
internal bool Looped => LoopedValue;
internal ObjectBinding Root { get; }
internal AuthoringBindingOwner Owner => OwnerBinding;
internal JalletixEffectZoneAuthoring Source => ZoneBinding.Source;
internal bool Generated => OwnerBinding.Generated;
/// <summary>
/// True only for the EnvironmentalFogless mode; every other defined mode yields false.
/// </summary>
internal bool RequiresNativeFog => EnvironmentFog == JalletixEffectZoneEnvironmentFog.EnvironmentalFogless;
/// <summary>
/// Stores the arrays by reference; CreateAll builds fresh arrays for each zone before calling this.
/// </summary>
private EffectZoneAuthoringContract(
    AuthoringBindingOwner OwnerBinding,
    ComponentBinding<JalletixEffectZoneAuthoring> ZoneBinding,
    ObjectBinding RootBinding, ComponentBinding<JalletixEffectAuthoring>[] EffectBindings,
    int[] EffectIndices, JalletixZoneVolume Volume, string OccupancyHook,
    JalletixEffectZoneEnvironmentFog EnvironmentFog,
    JalletixHookedPropGenerationSourceContract.Action[] GenerationActions,
    ComponentBinding<JalletixHookedPropGenerationAuthoring>[] TargetBindings, bool Looped,
    FogAction[] FogActions,
    (ComponentBinding<JalletixFogZoneAuthoring> Binding, bool SameOwner)[] FogTargets,
    NativeSourceAction[] SourceActions,
    (ComponentBinding<JALLETIXNativeResolver> Binding, bool SameOwner)[] NativeSourceTargets,
    float CoverDelaySeconds,
    ActorTarget[] ActorTargets, InteractionAction[] InteractionActions, ActorTarget[] InteractionTargets)
{
    this.OwnerBinding = OwnerBinding; this.ZoneBinding = ZoneBinding; Root = RootBinding;
    this.EffectBindings = EffectBindings; this.EffectIndices = EffectIndices;
    this.Volume = Volume; this.OccupancyHook = OccupancyHook;
    this.EnvironmentFog = EnvironmentFog;
    this.GenerationActions = GenerationActions;
    this.TargetBindings = TargetBindings; LoopedValue = Looped;
    this.FogActions = FogActions;
    this.FogTargets = FogTargets;
    this.SourceActions = SourceActions; this.NativeSourceTargets = NativeSourceTargets;
    this.CoverDelaySeconds = CoverDelaySeconds;
    this.ActorTargets = ActorTargets; this.InteractionActions = InteractionActions;
    this.InteractionTargets = InteractionTargets;
}
/// <summary>
/// TargetIndex is the fog zone's position in the FogContracts array passed to CreateAll.
/// </summary>
internal readonly struct FogAction(JalletixEffectZoneTransition Transition,
    JalletixFogZoneOperation Operation, int TargetIndex)
{
    internal JalletixEffectZoneTransition Transition { get; } = Transition;
    internal JalletixFogZoneOperation Operation { get; } = Operation;
    internal int TargetIndex { get; } = TargetIndex;
}
/// <summary>
/// TargetIndex is in the combined fog, native, hazard and entity index space described at
/// SourceActions.
/// </summary>
internal readonly struct NativeSourceAction(JalletixEffectZoneTransition Transition,
    JalletixNativeSourceOperation Operation, int TargetIndex)
{
    internal JalletixEffectZoneTransition Transition { get; } = Transition;
    internal JalletixNativeSourceOperation Operation { get; } = Operation;
    internal int TargetIndex { get; } = TargetIndex;
}
/// <summary>
/// Non-generic base so hazard, entity, breakable and swinging prop bindings can share one array and
/// be resolved or written without knowing their component type.
/// </summary>
private abstract class ActorTarget
{
    internal abstract MonoBehaviour Resolve(Transform RuntimeRoot, BiomeId Biome);
    internal abstract void WriteManifest(BinaryWriter Writer);
}
private sealed class ActorTarget<T>(ComponentBinding<T> Binding, bool SameOwner) : ActorTarget
    where T : MonoBehaviour
{
    /// <summary>
    /// With a runtime root and a target under the same source root, the binding is resolved
    /// relative to that root; with a null root (template validation) or a target owned by another
    /// source root, the authored source component is returned unchanged.
    /// </summary>
    internal override MonoBehaviour Resolve(Transform RuntimeRoot, BiomeId Biome) =>
        RuntimeRoot is not null && SameOwner ?
            Binding.Resolve(RuntimeRoot, Biome, "effect-zone actor source target") :
            Binding.Source;
    /// <summary>
    /// Writes the binding followed by the SameOwner flag, so readers must consume both per target.
    /// </summary>
    internal override void WriteManifest(BinaryWriter Writer)
    {
        Binding.WriteManifest(Writer); Writer.Write(SameOwner);
    }
}
/// <summary>
/// Enabled is copied from the trigger and is both written to the manifest and compared by
/// SameInteractionActions.
/// </summary>
internal readonly struct InteractionAction(
    JalletixEffectZoneTransition Transition, JalletixPropOperation Operation,
    int TargetIndex, bool Enabled)
{
    internal JalletixEffectZoneTransition Transition { get; } = Transition;
    internal JalletixPropOperation Operation { get; } = Operation;
    internal int TargetIndex { get; } = TargetIndex;
    internal bool Enabled { get; } = Enabled;
}
/// <summary>
/// Builds one contract per effect-zone component yielded by GraphComponents, throwing
/// ArgumentException at the first rule broken. The order of each input array defines the target
/// indices stored in the actions, so the same arrays must be used wherever those indices are read.
/// </summary>
internal static EffectZoneAuthoringContract[] CreateAll(
    Transform Template, BiomeId Biome, AuthoringCandidateGraph Graph,
    EffectAuthoringContract[] EffectContracts,
    HookedPropGenerationContract[] GenerationTargets,
    FogZoneAuthoringContract[] FogContracts,
    NativeFlowContract[] NativeSources,
    HazardAuthoringContract[] Hazards,
    EntityAuthoringContract[] Entities,
    PropInteractionContract[] PropInteractions)
{
    // PropSources is parallel to GenerationTargets, so ValidateActions sees generation sources in
    // their contract index order.
    JalletixHookedPropGenerationAuthoring[] PropSources =
        new JalletixHookedPropGenerationAuthoring[GenerationTargets.Length];
    for (int index = 0; index < PropSources.Length; index++)
        PropSources[index] = GenerationTargets[index].Source;
    // generationOwners is shared across every zone in the loop below, so ValidateActions can
    // detect claims made by earlier zones.
    Dictionary<JalletixHookedPropGenerationAuthoring, JalletixEffectZoneAuthoring> generationOwners = [];
    // Dictionary.Add throws on a duplicate key, so two fog contracts with the same source
    // component fail here; the native source and effect maps below behave the same way.
    Dictionary<JalletixFogZoneAuthoring, int> fogTargetIndices = [];
    for (int index = 0; index < FogContracts.Length; index++)
        fogTargetIndices.Add(FogContracts[index].Source, index);
    Dictionary<JALLETIXNativeResolver, int> nativeSourceIndices = [];
    for (int index = 0; index < NativeSources.Length; index++)
        nativeSourceIndices.Add(NativeSources[index].Source, index);
    Dictionary<JalletixEffectAuthoring, int> effectIndices = [];
    for (int index = 0; index < EffectContracts.Length; index++)
        effectIndices.Add(EffectContracts[index].Source, index);
    // Accumulates every effect claimed by a zone in BindEffects and then every native resolver
    // presentation; a second claim on one effect fails.
    HashSet<JalletixEffectAuthoring> effectOwners = [];
    List<EffectZoneAuthoringContract> contracts = [];
    foreach ((AuthoringBindingOwner source, _, JalletixEffectZoneAuthoring component) in
        AuthoringBindingOwner.GraphComponents<JalletixEffectZoneAuthoring>(Template, Biome, Graph, "effect-zone authoring"))
    {
        // Every binding created for this zone is made relative to this root.
        Transform sourceRoot = source.BindingRoot;
        // The component must be enabled and sit on its own Root object, and that object must pass
        // ValidOwnerRoot: a strict descendant of the binding root, discoverable when activated,
        // and with no prop spawner on the path.
        if (component == null || !component.enabled || component.Root != component.gameObject ||
            !ValidOwnerRoot(sourceRoot, component.transform))
            throw new ArgumentException(
                $"Biome '{Biome}' has an invalid effect-zone root.", "template");
        JalletixEffectZoneEnvironmentFog fogMode = component.EnvironmentFog;
        if (!JalletixAuthoringValueContract.IsDefined(fogMode))
            throw new ArgumentException(
                $"Biome '{Biome}' effect zone '{component.name}' has an invalid environment-fog mode.",
                "template");
        ZoneVolumeContract.Validate(
            component.Volume, Biome, component.name, true);
        JalletixPresentationTransition transition = component.Transition;
        string transitionFailure =
            JalletixAuthoringValueContract.TransitionFailure(transition.CoverDelaySeconds);
        if (transitionFailure != null)
            throw new ArgumentException(transitionFailure, "template");
        // An empty hook means the zone publishes no occupancy; otherwise generated zones are
        // rejected, and a hook rejected by HookedPropRuntime.ValidateHook is rethrown with biome
        // and zone context, keeping the original as the inner exception.
        string occupancyHook = component.OccupancyHook;
        if (occupancyHook.Length > 0)
        {
            if (source.Generated)
                throw new ArgumentException(
                    $"Biome '{Biome}' generated effect zone '{component.name}' cannot publish occupancy.",
                    "template");
            try { HookedPropRuntime.ValidateHook(occupancyHook, "OccupancyHook"); }
            catch (ArgumentException exception)
            {
                throw new ArgumentException(
                    $"Biome '{Biome}' effect zone '{component.name}' has an invalid occupancy hook.",
                    "template", exception);
            }
        }
        // Receives the generated flag, the generation sources in index order and the shared owner
        // map.
        JalletixHookedPropGenerationSourceContract.Action[] generationActions =
            JalletixHookedPropGenerationSourceContract.ValidateActions(
                component, source.Generated, PropSources, generationOwners);
        FogAction[] fogActions = new FogAction[component.FogTriggers.Count];
        (ComponentBinding<JalletixFogZoneAuthoring>, bool)[] fogTargets =
            new (ComponentBinding<JalletixFogZoneAuthoring>, bool)[fogActions.Length];
        // Keyed on (transition, target) without the operation, so Activate and Deactivate of one
        // fog zone on the same edge count as a conflict, while one Enter and one Exit action for
        // that fog zone are allowed.
        HashSet<(JalletixEffectZoneTransition Transition, int TargetIndex)> fogPairs = [];
        for (int index = 0; index < fogActions.Length; index++)
        {
            JalletixEffectZoneFogTrigger trigger = component.FogTriggers[index];
            // Only Enter/Exit and Activate/Deactivate are accepted, and the target must appear in
            // FogContracts.
            if (trigger == null || trigger.Target == null ||
                trigger.Transition is not (JalletixEffectZoneTransition.Enter or
                    JalletixEffectZoneTransition.Exit) ||
                trigger.Operation is not (JalletixFogZoneOperation.Activate or
                    JalletixFogZoneOperation.Deactivate) ||
                !fogTargetIndices.TryGetValue(trigger.Target, out int fogTargetIndex))
                throw new ArgumentException(
                    $"Biome '{Biome}' effect zone '{component.name}' has an invalid or unregistered Fog Zone action.");
            if (!fogPairs.Add((trigger.Transition, fogTargetIndex)))
                throw new ArgumentException(
                    $"Biome '{Biome}' effect zone '{component.name}' has duplicate or conflicting Fog Zone actions on one edge.");
            fogActions[index] = new FogAction(
                trigger.Transition, trigger.Operation, fogTargetIndex);
            // SameOwner is decided by reference equality of the two owners' source roots.
            FogZoneAuthoringContract fogTarget = FogContracts[fogTargetIndex];
            fogTargets[index] = (
                fogTarget.SourceBinding,
                ReferenceEquals(source.SourceRoot, fogTarget.Owner.SourceRoot));
        }
        // Sized for native and actor triggers together; native actions fill the front and actor
        // actions are written after them.
        NativeSourceAction[] sourceActions =
            new NativeSourceAction[component.NativeSourceTriggers.Count +
                component.ActorSourceTriggers.Count];
        (ComponentBinding<JALLETIXNativeResolver>, bool)[] nativeSourceTargets =
            new (ComponentBinding<JALLETIXNativeResolver>, bool)[
                component.NativeSourceTriggers.Count];
        // Shared by the native and actor loops; the combined indices keep native sources, hazards
        // and entities from colliding in this set.
        HashSet<(JalletixEffectZoneTransition Transition, int TargetIndex)> nativeSourcePairs = [];
        for (int index = 0; index < component.NativeSourceTriggers.Count; index++)
        {
            JalletixEffectZoneNativeSourceTrigger trigger =
                component.NativeSourceTriggers[index];
            if (trigger == null || trigger.Target == null ||
                trigger.Transition is not (JalletixEffectZoneTransition.Enter or
                    JalletixEffectZoneTransition.Exit) ||
                trigger.Operation is not (JalletixNativeSourceOperation.Activate or
                    JalletixNativeSourceOperation.Deactivate) ||
                !nativeSourceIndices.TryGetValue(trigger.Target, out int sourceIndex))
                throw new ArgumentException(
                    $"Biome '{Biome}' effect zone '{component.name}' has an invalid or unregistered native source action.");
            // A native source whose settings spawn lights cannot be controlled by a zone action.
            if (trigger.Target.SourceSettings.SpawnLights)
                throw new ArgumentException(
                    "Action-controlled fluid sources cannot use baked lights.");
            if (!nativeSourcePairs.Add((trigger.Transition, sourceIndex)))
                throw new ArgumentException(
                    $"Biome '{Biome}' effect zone '{component.name}' has duplicate or conflicting native source actions on one edge.");
            // Offset by FogContracts.Length so the stored index lands in the native source range
            // of the combined space.
            sourceActions[index] = new NativeSourceAction(
                trigger.Transition, trigger.Operation,
                FogContracts.Length + sourceIndex);
            NativeFlowContract sourceTarget = NativeSources[sourceIndex];
            // Unlike the fog test, SameOwner here compares this zone's source root transform with
            // the native source contract's Template.
            nativeSourceTargets[index] = (
                sourceTarget.SourceBinding,
                ReferenceEquals(source.SourceRoot.transform, sourceTarget.Template));
        }
        ActorTarget[] actorTargets =
            new ActorTarget[component.ActorSourceTriggers.Count];
        for (int index = 0; index < actorTargets.Length; index++)
        {
            JalletixEffectZoneActorSourceTrigger trigger = component.ActorSourceTriggers[index];
            if (trigger == null || trigger.Target == null ||
                trigger.Transition is not (JalletixEffectZoneTransition.Enter or
                    JalletixEffectZoneTransition.Exit) ||
                trigger.Operation is not (JalletixNativeSourceOperation.Activate or
                    JalletixNativeSourceOperation.Deactivate))
                throw new ArgumentException(
                    "Effect Zone actor source action is missing or unsupported.");
            // Hazards and entities are found by a linear reference search, so the target must be
            // the exact source component of an admitted contract.
            int targetIndex;
            if (trigger.Target is JalletixHazardAuthoring Hazard)
            {
                int index0 = Array.FindIndex(Hazards, Value => ReferenceEquals(Value.Source, Hazard));
                // Plugin-driven hazard behaviors are rejected; only native definitions may be
                // switched by a zone action.
                if (index0 < 0 || Hazard.Behavior is JalletixPluginHazardBehavior)
                    throw new ArgumentException(
                        "Hazard source action needs an admitted reversible native definition.");
                actorTargets[index] = new ActorTarget<JalletixHazardAuthoring>(
                    Hazards[index0].SourceBinding, ReferenceEquals(source.SourceRoot, Hazards[index0].Owner.SourceRoot));
                targetIndex = FogContracts.Length + NativeSources.Length + index0;
            }
            else if (trigger.Target is JalletixEntityAuthoring Entity)
            {
                int index0 = Array.FindIndex(Entities, Value => ReferenceEquals(Value.Source, Entity));
                // Plugin-driven entity behaviors are rejected in the same way as plugin hazards.
                if (index0 < 0 || Entity.Behavior is JalletixPluginEntityBehavior)
                    throw new ArgumentException(
                        "Entity source action needs an admitted reversible native definition.");
                actorTargets[index] = new ActorTarget<JalletixEntityAuthoring>(
                    Entities[index0].SourceBinding,
                    ReferenceEquals(source.SourceRoot, Entities[index0].Owner.SourceRoot));
                targetIndex = FogContracts.Length + NativeSources.Length +
                    Hazards.Length + index0;
            }
            else throw new ArgumentException(
                "Effect Zone actor source target is unsupported.");
            // Uses the same set as the native loop, so a second action on one actor and edge,
            // whatever its operation, fails.
            if (!nativeSourcePairs.Add((trigger.Transition, targetIndex)))
                throw new ArgumentException(
                    "Effect Zone has duplicate or conflicting actor source actions on one edge.");
            sourceActions[component.NativeSourceTriggers.Count + index] =
                new NativeSourceAction(trigger.Transition,
                    trigger.Operation, targetIndex);
        }
        // These bindings carry no SameOwner flag, so SameActions resolves them against the runtime
        // root whenever one is given.
        ComponentBinding<JalletixHookedPropGenerationAuthoring>[] propBindings =
            new ComponentBinding<JalletixHookedPropGenerationAuthoring>[
                component.PropTriggers.Count];
        for (int index = 0; index < propBindings.Length; index++)
            propBindings[index] = ComponentBinding<JalletixHookedPropGenerationAuthoring>.Create(
                sourceRoot, component.PropTriggers[index].Target);
        InteractionAction[] interactions =
            new InteractionAction[component.InteractionTriggers.Count];
        ActorTarget[] interactionTargets = new ActorTarget[interactions.Length];
        // Normalized keeps Break (0) and SetBreakableEnabled (1) apart but maps
        // SetPropMotionEnabled, PinProp and UnpinProp all to 2, so two motion operations on one
        // prop and edge conflict.
        HashSet<(JalletixEffectZoneTransition Transition, int PropTarget, int Normalized)>
            interactionPairs = [];
        for (int index = 0; index < interactions.Length; index++)
        {
            JalletixEffectZoneInteractionTrigger trigger =
                component.InteractionTriggers[index];
            if (trigger == null || trigger.Target == null ||
                trigger.Transition is not (JalletixEffectZoneTransition.Enter or
                    JalletixEffectZoneTransition.Exit))
                throw new ArgumentException(
                    "Effect Zone prop interaction action is missing or unsupported.");
            // Matches on the prop contract's Source transform being the trigger target's
            // transform.
            int propIndex = Array.FindIndex(
                PropInteractions, Value => Value.Source ==
                    trigger.Target.transform);
            if (propIndex < 0)
                throw new ArgumentException(
                    "Effect Zone prop interaction target has no admitted definition.");
            PropInteractionContract prop = PropInteractions[propIndex];
            bool sameOwner = ReferenceEquals(source.SourceRoot, prop.SourceRoot);
            // A breakable target needs a break definition and a break operation; a swinging target
            // needs a motion definition that is not NativeBridgeResponse and a motion operation.
            // Any other pairing throws, and the binding is made relative to the prop's own source
            // root.
            if (trigger.Target is JalletixBreakablePropAuthoring
                    Breakable && prop.HasBreak &&
                trigger.Operation is JalletixPropOperation.Break or
                    JalletixPropOperation.SetBreakableEnabled)
                interactionTargets[index] = new ActorTarget<JalletixBreakablePropAuthoring>(
                    ComponentBinding<JalletixBreakablePropAuthoring>.Create(
                        prop.SourceRoot.transform, Breakable), sameOwner);
            else if (trigger.Target is JalletixSwingingPropAuthoring Swinging &&
                    prop.HasMotion && prop.Motion != JalletixPropMotion.NativeBridgeResponse &&
                    trigger.Operation is JalletixPropOperation.SetPropMotionEnabled or
                        JalletixPropOperation.PinProp or JalletixPropOperation.UnpinProp)
                interactionTargets[index] = new ActorTarget<JalletixSwingingPropAuthoring>(
                    ComponentBinding<JalletixSwingingPropAuthoring>.Create(
                        prop.SourceRoot.transform, Swinging), sameOwner);
            else throw new ArgumentException(
                "Effect Zone prop operation is not supported by its target definition.");
            // Example: Break maps to 0, SetBreakableEnabled maps to 1, and PinProp maps to 2, the
            // same value as UnpinProp.
            int normalizedOperation = trigger.Operation switch
            {
                JalletixPropOperation.Break => 0,
                JalletixPropOperation.SetBreakableEnabled => 1,
                _ => 2
            };
            if (!interactionPairs.Add((trigger.Transition, propIndex, normalizedOperation)))
                throw new ArgumentException(
                    "Effect Zone has duplicate or conflicting prop interaction actions on one edge.");
            interactions[index] = new InteractionAction(
                trigger.Transition, trigger.Operation,
                propIndex, trigger.Enabled);
        }
        // Returns each effect's contract index and fills effectBindings, claiming each effect in
        // effectOwners.
        int[] indices = BindEffects(
            sourceRoot, source.SourceRoot, Biome,
            component.Root, component.Effects, effectIndices,
            EffectContracts, effectOwners, out ComponentBinding<JalletixEffectAuthoring>[] effectBindings);
        contracts.Add(new EffectZoneAuthoringContract(
            source, ComponentBinding<JalletixEffectZoneAuthoring>.Create(sourceRoot, component),
            ObjectBinding.Create(sourceRoot, component.Root), effectBindings, indices,
            component.Volume, occupancyHook, fogMode, generationActions, propBindings,
            component.Looped,
            fogActions, fogTargets, sourceActions, nativeSourceTargets,
            transition.CoverDelaySeconds, actorTargets, interactions, interactionTargets));
    }
    // Runs after every zone has claimed its effects, and includes inactive resolvers; a
    // presentation already claimed by a zone or another resolver makes Add return false and
    // throws.
    foreach (JALLETIXNativeResolver resolver in Template.GetComponentsInChildren<JALLETIXNativeResolver>(true))
        if (resolver != null && resolver.Presentation != null && !effectOwners.Add(resolver.Presentation))
            throw new ArgumentException(
                $"Biome '{Biome}' Zone effect '{resolver.Presentation.name}' has more " +
                "than one zone owner.", "template");
    // Compares every pair of zones once; zones under the same source root fail if either root
    // contains the other.
    for (int left = 0; left < contracts.Count; left++)
        for (int right = left + 1; right < contracts.Count; right++)
            if (ReferenceEquals(contracts[left].OwnerBinding.SourceRoot, contracts[right].OwnerBinding.SourceRoot) &&
                (TransformOwnership.Contains(
                     contracts[left].Root.Source.transform,
                     contracts[right].Root.Source.transform) ||
                    TransformOwnership.Contains(
                        contracts[right].Root.Source.transform,
                        contracts[left].Root.Source.transform)))
                throw new ArgumentException(
                    $"Biome '{Biome}' effect-zone roots must be disjoint.", "template");
    // Every Zone-mode effect must have been claimed by some zone or native resolver above.
    foreach (EffectAuthoringContract effect in EffectContracts)
        if (effect.Source.Mode == JalletixEffectMode.Zone && !effectOwners.Contains(effect.Source))
            throw new ArgumentException(
                $"Biome '{Biome}' Zone effect '{effect.Source.name}' has no exclusive " +
                "effect-zone or native-resolver owner.", "template");
    // Contracts keep the order in which GraphComponents yielded their components.
    return [.. contracts];
}
/// <summary>
/// Only stable, non-generated contracts may be resolved through this path.
/// </summary>
internal ResolvedEffectZone ResolveStable(Transform RuntimeRoot, BiomeId Biome)
{
    if (Generated) throw new InvalidOperationException(
        $"Biome '{Biome}' cannot resolve a generated effect zone as stable authoring.");
    return Resolve(RuntimeRoot, Biome);
}
/// <summary>
/// Passes the matched component on, so Resolve does not look the zone binding up a second time.
/// </summary>
internal bool TryResolveGenerated(JalletixEffectZoneAuthoring Source, BiomeId Biome,
    out ResolvedEffectZone Resolved)
{
    Resolved = default;
    if (!TryMatchGenerated(Source, Biome, out Transform runtimeRoot)) return false;
    Resolved = Resolve(runtimeRoot, Biome, Source); return true;
}
/// <summary>
/// Returns false with a null root when Source is null, when the owner admits no generated root for
/// it, or when the binding under that root resolves to a different component.
/// </summary>
internal bool TryMatchGenerated(
    JalletixEffectZoneAuthoring Source, BiomeId Biome, out Transform RuntimeRoot)
{
    RuntimeRoot = null;
    if (Source == null ||
        !OwnerBinding.TryGetAdmittedGeneratedRoot(Source.transform, out RuntimeRoot))
        return false;
    if (ZoneBinding.Resolve(RuntimeRoot, Biome, "generated effect-zone authoring") == Source)
        return true;
    RuntimeRoot = null;
    return false;
}
/// <summary>
/// Only generated contracts are accepted; the caller supplies a root that has already been
/// admitted.
/// </summary>
internal ResolvedEffectZone ResolveGenerated(Transform AdmittedCandidateRoot, BiomeId Biome)
{
    if (!Generated) throw new InvalidOperationException(
        $"Biome '{Biome}' cannot resolve a stable effect zone as generated authoring.");
    return Resolve(AdmittedCandidateRoot, Biome);
}
/// <summary>
/// Resolves the root and every effect under RuntimeRoot, re-checks the owner root without the
/// active-path test, then compares every sealed field and trigger list with the runtime component.
/// Any mismatch throws, so a returned value always matches the seal.
/// </summary>
private ResolvedEffectZone Resolve(Transform RuntimeRoot, BiomeId Biome,
    JalletixEffectZoneAuthoring Source = null)
{
    GameObject runtimeRoot = Root.Resolve(RuntimeRoot, Biome, "effect-zone owner root");
    JalletixEffectAuthoring[] effects = new JalletixEffectAuthoring[EffectBindings.Length];
    for (int index = 0; index < effects.Length; index++)
        effects[index] = EffectBindings[index].Resolve(RuntimeRoot, Biome, "effect-zone effect");
    if (!ValidOwnerRoot(RuntimeRoot, runtimeRoot.transform, CheckActivePath: false))
        throw new InvalidOperationException(
            $"Biome '{Biome}' runtime effect-zone owner became invalid.");
    // When no matched component is supplied, it is resolved from the zone binding.
    Source ??= ZoneBinding.Resolve(RuntimeRoot, Biome, "effect-zone authoring");
    // Effects are compared with the components just resolved under the runtime root, in order.
    if (Source.Root != runtimeRoot || !Source.Volume.Equals(Volume) ||
        !string.Equals(Source.OccupancyHook, OccupancyHook, StringComparison.Ordinal) ||
        Source.EnvironmentFog != EnvironmentFog || Source.Transition.CoverDelaySeconds != CoverDelaySeconds ||
        Source.Looped != LoopedValue || !SameActions(Source, RuntimeRoot, Biome) ||
        !SameFogActions(Source, RuntimeRoot, Biome) ||
        !SameNativeSourceActions(Source, RuntimeRoot, Biome) ||
        !SameInteractionActions(Source, RuntimeRoot, Biome) ||
        !Same(Source.Effects, effects))
        throw new InvalidOperationException(
            $"Biome '{Biome}' runtime effect zone changed its sealed contract.");
    // Returns the sealed values, which the check above has shown equal to the runtime ones.
    return new ResolvedEffectZone(runtimeRoot, Volume, EffectIndices, OccupancyHook,
        EnvironmentFog,
        CoverDelaySeconds);
}
/// <summary>
/// Re-checks the template before sealing: owner and binding validation, then a field-by-field
/// comparison in which a null runtime root makes every trigger target compare against its authored
/// source.
/// </summary>
internal void Validate(Transform Template, BiomeId Biome, AuthoringCandidateGraph Graph)
{
    OwnerBinding.Validate(Template, Graph, ZoneBinding.Source.transform,
        Biome, "effect-zone authoring");
    Transform sourceRoot = OwnerBinding.BindingRoot;
    Root.Validate(sourceRoot, Biome, "effect-zone owner root");
    foreach (ComponentBinding<JalletixEffectAuthoring> effect in EffectBindings)
        effect.Validate(sourceRoot, Biome, "effect-zone effect");
    if (!ValidOwnerRoot(sourceRoot, Root.Source.transform))
        throw new InvalidOperationException(
            $"Biome '{Biome}' changed an effect-zone owner root before sealing.");
    ZoneBinding.Validate(sourceRoot, Biome, "effect-zone authoring");
    JalletixEffectZoneAuthoring source = ZoneBinding.Source;
    // Unlike Resolve, this also requires the component to still be enabled.
    if (!source.enabled || source.Root != Root.Source || !source.Volume.Equals(Volume) ||
        !string.Equals(source.OccupancyHook, OccupancyHook, StringComparison.Ordinal) ||
        source.EnvironmentFog != EnvironmentFog || source.Transition.CoverDelaySeconds != CoverDelaySeconds ||
        source.Looped != LoopedValue ||
        !SameActions(source, null, Biome) ||
        !SameFogActions(source, null, Biome) ||
        !SameNativeSourceActions(source, null, Biome) ||
        !SameInteractionActions(source, null, Biome) ||
        !Same(source.Effects, EffectBindings))
        throw new InvalidOperationException(
            $"Biome '{Biome}' changed effect zone '{source.name}' before sealing.");
}
/// <summary>
/// The field order is fixed. The fog, native source and interaction sections are written only when
/// non-empty and each begins with its tag string, while the cover delay is always written between
/// the fog and native sections.
/// </summary>
internal void WriteManifest(BinaryWriter Writer)
{
    OwnerBinding.WriteManifest(Writer);
    ZoneBinding.WriteManifest(Writer);
    Root.WriteManifest(Writer);
    ZoneVolumeContract.WriteManifest(Writer, Volume);
    Writer.Write(OccupancyHook);
    Writer.Write((byte)EnvironmentFog);
    Writer.Write(LoopedValue);
    Writer.Write(GenerationActions.Length);
    // Each generation action writes only its transition byte and target index.
    foreach (JalletixHookedPropGenerationSourceContract.Action action in GenerationActions)
    {
        Writer.Write((byte)action.Transition); Writer.Write(action.TargetIndex);
    }
    Writer.Write(EffectBindings.Length);
    for (int index = 0; index < EffectBindings.Length; index++)
        { EffectBindings[index].WriteManifest(Writer); Writer.Write(EffectIndices[index]); }
    if (FogActions.Length > 0)
    {
        Writer.Write("JALLETIX/EffectZoneFogActions/v1");
        Writer.Write(FogActions.Length);
        foreach (FogAction action in FogActions)
        { Writer.Write((byte)action.Transition); Writer.Write((byte)action.Operation); Writer.Write(action.TargetIndex); }
    }
    ManifestEncoding.WriteScalar(Writer, CoverDelaySeconds);
    if (SourceActions.Length > 0)
    {
        Writer.Write("JALLETIX/EffectZoneNativeSourceActions/v1");
        Writer.Write(SourceActions.Length);
        foreach (NativeSourceAction action in SourceActions)
        { Writer.Write((byte)action.Transition); Writer.Write((byte)action.Operation); Writer.Write(action.TargetIndex); }
    }
    if (InteractionActions.Length > 0)
    {
        Writer.Write("JALLETIX/EffectZonePropInteractions/v1");
        Writer.Write(InteractionActions.Length);
        foreach (InteractionAction action in InteractionActions)
        {
            Writer.Write((byte)action.Transition); Writer.Write((byte)action.Operation);
            Writer.Write(action.TargetIndex); Writer.Write(action.Enabled);
        }
        // Interaction targets are written after all interaction records, in the same order as the
        // actions.
        foreach (ActorTarget target in InteractionTargets) target.WriteManifest(Writer);
    }
}
/// <summary>
/// Fails on a count difference or on any trigger whose transition, operation, enabled flag or
/// target differs from the sealed action at the same position.
/// </summary>
private bool SameInteractionActions(JalletixEffectZoneAuthoring Source,
    Transform RuntimeRoot, BiomeId Biome)
{
    if (Source.InteractionTriggers.Count != InteractionActions.Length) return false;
    for (int index = 0; index < InteractionActions.Length; index++)
    {
        JalletixEffectZoneInteractionTrigger constant = Source.InteractionTriggers[index];
        InteractionAction expected = InteractionActions[index];
        if (constant == null || constant.Transition != expected.Transition ||
            constant.Operation != expected.Operation || constant.Enabled != expected.Enabled ||
            constant.Target != InteractionTargets[index].Resolve(RuntimeRoot, Biome))
            return false;
    }
    return true;
}

/// <summary>
/// Both trigger list counts must match. Native triggers are compared with the head of SourceActions
/// and actor triggers with the tail, starting at offset NativeSourceTargets.Length.
/// </summary>
private bool SameNativeSourceActions(JalletixEffectZoneAuthoring Source,
    Transform RuntimeRoot, BiomeId Biome)
{
    if (Source.NativeSourceTriggers.Count != NativeSourceTargets.Length ||
        Source.ActorSourceTriggers.Count != ActorTargets.Length) return false;
    for (int index = 0; index < NativeSourceTargets.Length; index++)
    {
        JalletixEffectZoneNativeSourceTrigger constant = Source.NativeSourceTriggers[index];
        // With a null root or a target under another owner, the authored source is compared;
        // otherwise the binding is resolved under the runtime root.
        if (constant == null || constant.Target == null ||
            constant.Transition != SourceActions[index].Transition ||
            constant.Operation != SourceActions[index].Operation ||
            constant.Target != (RuntimeRoot is null || !NativeSourceTargets[index].SameOwner ?
                NativeSourceTargets[index].Binding.Source :
                NativeSourceTargets[index].Binding.Resolve(
                    RuntimeRoot, Biome, "effect-zone native source target")))
            return false;
    }
    for (int index = 0; index < ActorTargets.Length; index++)
    {
        JalletixEffectZoneActorSourceTrigger constant = Source.ActorSourceTriggers[index];
        NativeSourceAction expected = SourceActions[
            NativeSourceTargets.Length + index];
        // The actor target is compared by reference with the result of ActorTarget.Resolve.
        if (constant == null || constant.Transition != expected.Transition ||
            constant.Operation != expected.Operation ||
            !ReferenceEquals(constant.Target,
                ActorTargets[index].Resolve(RuntimeRoot, Biome)))
            return false;
    }
    return true;
}
/// <summary>
/// Fails on a count difference or on any trigger whose transition, operation or target differs from
/// the sealed fog action at the same position.
/// </summary>
private bool SameFogActions(
    JalletixEffectZoneAuthoring Source, Transform RuntimeRoot, BiomeId Biome)
{
    if (Source.FogTriggers.Count != FogActions.Length) return false;
    for (int index = 0; index < FogActions.Length; index++)
    {
        JalletixEffectZoneFogTrigger constant = Source.FogTriggers[index];
        if (constant == null || constant.Target == null ||
            constant.Transition != FogActions[index].Transition ||
            constant.Operation != FogActions[index].Operation ||
            constant.Target != (RuntimeRoot is null || !FogTargets[index].SameOwner ?
                FogTargets[index].Binding.Source :
                FogTargets[index].Binding.Resolve(
                    RuntimeRoot, Biome, "effect-zone fog target")))
            return false;
    }
    return true;
}
/// <summary>
/// Compares only the transition and target of each prop trigger; with a root given, every target is
/// resolved under it.
/// </summary>
private bool SameActions(JalletixEffectZoneAuthoring Source,
    Transform RuntimeRoot, BiomeId Biome)
{
    if (Source.PropTriggers.Count != GenerationActions.Length) return false;
    for (int index = 0; index < GenerationActions.Length; index++)
    {
        JalletixEffectZonePropTrigger constant = Source.PropTriggers[index];
        if (constant == null || constant.Transition != GenerationActions[index].Transition ||
            constant.Target != (RuntimeRoot is null ? TargetBindings[index].Source :
                TargetBindings[index].Resolve(RuntimeRoot, Biome, "effect-zone generation target")))
            return false;
    }
    return true;
}

/// <summary>
/// Each listed effect must be non-null, listed once, registered, in Zone mode, not yet claimed,
/// owned by FeatureRoot, and have its Root strictly inside the zone root. The first failure throws,
/// and the returned array is parallel to Bindings.
/// </summary>
private static int[] BindEffects(Transform BindingRoot, GameObject FeatureRoot,
    BiomeId Biome, GameObject ZoneRoot,
    IReadOnlyList<JalletixEffectAuthoring> SourceEffects,
    IReadOnlyDictionary<JalletixEffectAuthoring, int> EffectIndexBySource,
    IReadOnlyList<EffectAuthoringContract> EffectContracts,
    ISet<JalletixEffectAuthoring> EffectOwners,
    out ComponentBinding<JalletixEffectAuthoring>[] Bindings)
{
    int[] result = new int[SourceEffects.Count];
    Bindings = new ComponentBinding<JalletixEffectAuthoring>[SourceEffects.Count];
    HashSet<JalletixEffectAuthoring> unique = [];
    for (int index = 0; index < SourceEffects.Count; index++)
    {
        JalletixEffectAuthoring source = SourceEffects[index];
        // The checks short-circuit in order, so EffectContracts is indexed only after TryGetValue
        // has filled result[index].
        if (source == null || !unique.Add(source) ||
            !EffectIndexBySource.TryGetValue(source, out result[index]) ||
            source.Mode != JalletixEffectMode.Zone || !EffectOwners.Add(source) ||
            !ReferenceEquals(EffectContracts[result[index]].Owner.SourceRoot, FeatureRoot) ||
            source.Root == ZoneRoot || !TransformOwnership.Contains(
                ZoneRoot.transform, source.Root ? source.Root.transform : null))
            throw new ArgumentException(
                $"Biome '{Biome}' zone owner '{ZoneRoot.name}' contains a missing, duplicate, unregistered, non-Zone, shared, or unowned effect.",
                "sourceEffects");
        Bindings[index] = ComponentBinding<JalletixEffectAuthoring>.Create(BindingRoot, source);
    }
    return result;
}
/// <summary>
/// Compares the authored list with the resolved runtime effects in order.
/// </summary>
private static bool Same(IReadOnlyList<JalletixEffectAuthoring> Values,
    JalletixEffectAuthoring[] Expected)
{
    if (Values.Count != Expected.Length) return false;
    for (int index = 0; index < Expected.Length; index++)
        if (Values[index] != Expected[index]) return false;
    return true;
}
/// <summary>
/// Compares the authored list with the bound source components in order.
/// </summary>
private static bool Same(IReadOnlyList<JalletixEffectAuthoring> Values,
    ComponentBinding<JalletixEffectAuthoring>[] Expected)
{
    if (Values.Count != Expected.Length) return false;
    for (int index = 0; index < Expected.Length; index++)
        if (Values[index] != Expected[index].Source) return false;
    return true;
}
/// <summary>
/// CheckActivePath only turns the discoverability test on or off; the strict-descendant and
/// prop-spawner tests always apply.
/// </summary>
private static bool ValidOwnerRoot(Transform BindingRoot, Transform Value,
    bool CheckActivePath = true) => Value != BindingRoot && TransformOwnership.Contains(BindingRoot, Value) &&
    (!CheckActivePath || TransformOwnership.DiscoverableWhenActivated(
        BindingRoot, Value)) && !TransformOwnership.HasPropSpawnerInPath(
        BindingRoot, Value);
}
