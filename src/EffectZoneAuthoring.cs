/*
 * Holds the serialized data of an effect zone volume and turns its hidden parallel Bundle arrays
 * into typed, read-only trigger lists on first access. There are five trigger kinds: generation,
 * fog, native source, actor source and prop interaction. Each kind is stored as index-aligned
 * arrays of transition ints, operation ints and Unity object targets. A Read method checks lengths
 * and ranges, casts each entry and builds one trigger object per index through the trigger types'
 * internal constructors. The public list properties cache the parsed result, and a malformed entry
 * surfaces as an InvalidOperationException from the first property that touches it, ActionCount
 * included.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALLETIX.Library;

/// <summary>
/// Base for prop-interaction triggers. The transition is stored here, and each sealed subclass
/// supplies a fixed Operation and its own typed target field. The private protected constructors
/// keep subclassing within this assembly.
/// </summary>
[Serializable]
public abstract class JalletixEffectZoneInteractionTrigger
{
    [SerializeField] JalletixEffectZoneTransition TransitionValue;
    private protected JalletixEffectZoneInteractionTrigger() { }
    /// <summary>
    /// The subclasses' internal constructors chain here when ReadInteractionTriggers builds an
    /// entry; the parameterless form leaves the transition at its default value.
    /// </summary>
    private protected JalletixEffectZoneInteractionTrigger(JalletixEffectZoneTransition Transition) => TransitionValue = Transition;
    public JalletixEffectZoneTransition Transition => TransitionValue;
    public abstract JalletixPropOperation Operation { get; }
    public abstract MonoBehaviour Target { get; }
    /// <summary>
    /// False unless overridden; only JalletixEffectZoneSetBreakableEnabled reports a stored flag.
    /// </summary>
    public virtual bool Enabled => false;
}

/// <summary>Breaks a destructible prop when its enclosing volume changes state.</summary>
[Serializable]
public sealed class JalletixEffectZoneBreakProp : JalletixEffectZoneInteractionTrigger
{
    [SerializeField] JalletixBreakablePropAuthoring TargetValue;
    public JalletixEffectZoneBreakProp() { }
    /// <summary>
    /// ReadInteractionTriggers calls this once the compiled operation/target pair matched Break
    /// with a breakable prop.
    /// </summary>
    internal JalletixEffectZoneBreakProp(JalletixEffectZoneTransition Transition, JalletixBreakablePropAuthoring Target) : base(Transition) => TargetValue = Target;
    public override JalletixPropOperation Operation => JalletixPropOperation.Break;
    public override MonoBehaviour Target => TargetValue;
}

/// <summary>Supplies exact breakable participation state during sequenced content.</summary>
[Serializable]
public sealed class JalletixEffectZoneSetBreakableEnabled : JalletixEffectZoneInteractionTrigger
{
    [SerializeField] JalletixBreakablePropAuthoring TargetValue;
    /// <summary>
    /// Defaults to true for a freshly created instance. ReadInteractionTriggers overwrites it with
    /// the compiled flag, and this is the one trigger where that flag may be true.
    /// </summary>
    [SerializeField] bool EnabledValue = true;
    public JalletixEffectZoneSetBreakableEnabled() { }
    internal JalletixEffectZoneSetBreakableEnabled(JalletixEffectZoneTransition Transition, JalletixBreakablePropAuthoring Target, bool Enabled) : base(Transition)
    {
        TargetValue = Target;
        EnabledValue = Enabled;
    }
    public override JalletixPropOperation Operation => JalletixPropOperation.SetBreakableEnabled;
    public override MonoBehaviour Target => TargetValue;
    public override bool Enabled => EnabledValue;
}

/// <summary>Starts deterministic bounded motion on a zone transition.</summary>
[Serializable]
public sealed class JalletixEffectZoneStartMotion : JalletixEffectZoneInteractionTrigger
{
    [SerializeField] JalletixSwingingPropAuthoring TargetValue;
    public JalletixEffectZoneStartMotion() { }
    /// <summary>
    /// Start, Pause and Resume all hold the same swinging target type, so the reader tells these
    /// three apart solely by the compiled operation value.
    /// </summary>
    internal JalletixEffectZoneStartMotion(JalletixEffectZoneTransition Transition, JalletixSwingingPropAuthoring Target) : base(Transition) => TargetValue = Target;
    public override JalletixPropOperation Operation => JalletixPropOperation.StartMotion;
    public override MonoBehaviour Target => TargetValue;
}

/// <summary>Preserves current deterministic phase and duration capacity.</summary>
[Serializable]
public sealed class JalletixEffectZonePauseMotion : JalletixEffectZoneInteractionTrigger
{
    [SerializeField] JalletixSwingingPropAuthoring TargetValue;
    public JalletixEffectZonePauseMotion() { }
    internal JalletixEffectZonePauseMotion(JalletixEffectZoneTransition Transition, JalletixSwingingPropAuthoring Target) : base(Transition) => TargetValue = Target;
    public override JalletixPropOperation Operation => JalletixPropOperation.PauseMotion;
    public override MonoBehaviour Target => TargetValue;
}

/// <summary>Continues deterministic bounded motion from its preserved phase.</summary>
[Serializable]
public sealed class JalletixEffectZoneResumeMotion : JalletixEffectZoneInteractionTrigger
{
    [SerializeField] JalletixSwingingPropAuthoring TargetValue;
    public JalletixEffectZoneResumeMotion() { }
    internal JalletixEffectZoneResumeMotion(JalletixEffectZoneTransition Transition, JalletixSwingingPropAuthoring Target) : base(Transition) => TargetValue = Target;
    public override JalletixPropOperation Operation => JalletixPropOperation.ResumeMotion;
    public override MonoBehaviour Target => TargetValue;
}

/// <summary>Toggles an actor source independently of any clearing effect.</summary>
[Serializable]
public abstract class JalletixEffectZoneActorSourceTrigger
{
    /// <summary>
    /// Unlike the interaction base, the operation here is stored data rather than fixed per
    /// subclass; the subclasses differ only in the target type they hold.
    /// </summary>
    [SerializeField] JalletixEffectZoneTransition TransitionValue;
    [SerializeField] JalletixNativeSourceOperation OperationValue;
    private protected JalletixEffectZoneActorSourceTrigger() { }
    private protected JalletixEffectZoneActorSourceTrigger(JalletixEffectZoneTransition Transition, JalletixNativeSourceOperation Operation)
    {
        TransitionValue = Transition;
        OperationValue = Operation;
    }
    public JalletixEffectZoneTransition Transition => TransitionValue;
    public JalletixNativeSourceOperation Operation => OperationValue;
    public abstract MonoBehaviour Target { get; }
}

/// <summary>Enables or disables a retained lethal hazard.</summary>
[Serializable]
public sealed class JalletixEffectZoneHazardSourceTrigger : JalletixEffectZoneActorSourceTrigger
{
    [SerializeField] JalletixHazardAuthoring TargetValue;
    public JalletixEffectZoneHazardSourceTrigger() { }
    /// <summary>
    /// ReadActorSourceTriggers picks this subclass when the compiled target object is a
    /// JalletixHazardAuthoring.
    /// </summary>
    internal JalletixEffectZoneHazardSourceTrigger(JalletixEffectZoneTransition Transition, JalletixNativeSourceOperation Operation,
        JalletixHazardAuthoring Target) : base(Transition, Operation) => TargetValue = Target;
    public override MonoBehaviour Target => TargetValue;
}

/// <summary>Enables or disables all replicated lethal sources owned by one entity.</summary>
[Serializable]
public sealed class JalletixEffectZoneEntitySourceTrigger : JalletixEffectZoneActorSourceTrigger
{
    [SerializeField] JalletixEntityAuthoring TargetValue;
    public JalletixEffectZoneEntitySourceTrigger() { }
    /// <summary>
    /// ReadActorSourceTriggers picks this subclass when the compiled target object is a
    /// JalletixEntityAuthoring.
    /// </summary>
    internal JalletixEffectZoneEntitySourceTrigger(JalletixEffectZoneTransition Transition, JalletixNativeSourceOperation Operation,
        JalletixEntityAuthoring Target) : base(Transition, Operation) => TargetValue = Target;
    public override MonoBehaviour Target => TargetValue;
}

/// <summary>Declares an ordered unique native lethal-source action.</summary>
[Serializable]
public sealed class JalletixEffectZoneNativeSourceTrigger
{
    /// <summary>
    /// Native source, fog and generation triggers are concrete classes with one typed target, so
    /// reading them needs a cast check but no subclass dispatch.
    /// </summary>
    [SerializeField] JalletixEffectZoneTransition TransitionValue;
    [SerializeField] JalletixNativeSourceOperation OperationValue;
    [SerializeField] JALLETIXNativeResolver TargetValue;
    public JalletixEffectZoneNativeSourceTrigger() { }
    internal JalletixEffectZoneNativeSourceTrigger(JalletixEffectZoneTransition Transition, JalletixNativeSourceOperation Operation,
        JALLETIXNativeResolver Target)
    {
        TransitionValue = Transition;
        OperationValue = Operation;
        TargetValue = Target;
    }
    public JalletixEffectZoneTransition Transition => TransitionValue;
    public JalletixNativeSourceOperation Operation => OperationValue;
    public JALLETIXNativeResolver Target => TargetValue;
}

/// <summary>Declares an ordered, non-duplicated enabled/disabled Fog action.</summary>
[Serializable]
public sealed class JalletixEffectZoneFogTrigger
{
    [SerializeField] JalletixEffectZoneTransition TransitionValue;
    [SerializeField] JalletixFogZoneOperation OperationValue;
    [SerializeField] JalletixFogZoneAuthoring TargetValue;
    public JalletixEffectZoneFogTrigger() { }
    internal JalletixEffectZoneFogTrigger(JalletixEffectZoneTransition Transition, JalletixFogZoneOperation Operation,
        JalletixFogZoneAuthoring Target)
    {
        TransitionValue = Transition;
        OperationValue = Operation;
        TargetValue = Target;
    }
    public JalletixEffectZoneTransition Transition => TransitionValue;
    public JalletixFogZoneOperation Operation => OperationValue;
    public JalletixFogZoneAuthoring Target => TargetValue;
}

/// <summary>Declares generation enable/disable actions on shared zone transitions.</summary>
[Serializable]
public sealed class JalletixEffectZonePropTrigger
{
    [SerializeField] JalletixEffectZoneTransition TransitionValue;
    [SerializeField] JalletixHookedPropGenerationAuthoring TargetValue;
    public JalletixEffectZonePropTrigger() { }
    internal JalletixEffectZonePropTrigger(JalletixEffectZoneTransition Transition, JalletixHookedPropGenerationAuthoring Target)
    {
        TransitionValue = Transition;
        TargetValue = Target;
    }
    public JalletixEffectZoneTransition Transition => TransitionValue;
    public JalletixHookedPropGenerationAuthoring Target => TargetValue;
}

/// <summary>A remote-object trigger volume. It never owns its children.</summary>
[DisallowMultipleComponent]
[AddComponentMenu("JALLETIX/Effects/Effect Zone")]
public sealed class JalletixEffectZoneAuthoring : MonoBehaviour
{
    /// <summary>
    /// Exposed through Effects, which substitutes an empty list when the array is null.
    /// </summary>
    [SerializeField] JalletixEffectAuthoring[] effects = Array.Empty<JalletixEffectAuthoring>();
    /// <summary>
    /// The four hidden volume fields are combined into a fresh JalletixZoneVolume on every read of
    /// Volume.
    /// </summary>
    [SerializeField, HideInInspector] JalletixZoneShape BundleShape;
    [SerializeField, HideInInspector] Vector3 BundleCenter;
    [SerializeField, HideInInspector] Vector3 BundleSize;
    [SerializeField, HideInInspector] float BundleRadius;
    [SerializeField] string OccupancyHookValue = "";
    [SerializeField] JalletixEffectZonePropTrigger[] PropTriggersValue = Array.Empty<JalletixEffectZonePropTrigger>();
    /// <summary>
    /// Index-aligned with BundlePropTargets: entry i of each array together describes one
    /// generation action.
    /// </summary>
    [SerializeField, HideInInspector] int[] BundlePropTransitions = Array.Empty<int>();
    [SerializeField, HideInInspector] UnityEngine.Object[] BundlePropTargets = Array.Empty<UnityEngine.Object>();
    [SerializeField] JalletixEffectZoneFogTrigger[] FogTriggersValue = Array.Empty<JalletixEffectZoneFogTrigger>();
    /// <summary>
    /// Fog actions use three aligned arrays (transition, operation, target), and
    /// ReadBundleFogTriggers requires all three to have equal length.
    /// </summary>
    [SerializeField, HideInInspector] int[] BundleFogTransitions = Array.Empty<int>();
    [SerializeField, HideInInspector] int[] BundleFogOperations = Array.Empty<int>();
    [SerializeField, HideInInspector] UnityEngine.Object[] BundleFogTargets = Array.Empty<UnityEngine.Object>();
    [SerializeField] JalletixEffectZoneNativeSourceTrigger[] NativeSourceTriggersValue =
        Array.Empty<JalletixEffectZoneNativeSourceTrigger>();
    [SerializeField, HideInInspector] int[] BundleNativeSourceTransitions = Array.Empty<int>();
    [SerializeField, HideInInspector] int[] BundleNativeSourceOperations = Array.Empty<int>();
    [SerializeField, HideInInspector] UnityEngine.Object[] BundleNativeSourceTargets =
        Array.Empty<UnityEngine.Object>();
    /// <summary>
    /// Four aligned arrays describe prop interactions. BundleInteractionEnabled may be true only
    /// where the operation is SetBreakableEnabled, and ReadInteractionTriggers enforces that rule.
    /// </summary>
    [SerializeField, HideInInspector] int[] BundleInteractionTransitions = Array.Empty<int>();
    [SerializeField, HideInInspector] int[] BundleInteractionOperations = Array.Empty<int>();
    [SerializeField, HideInInspector] UnityEngine.Object[] BundleInteractionTargets =
        Array.Empty<UnityEngine.Object>();
    [SerializeField, HideInInspector] bool[] BundleInteractionEnabled = Array.Empty<bool>();
    [SerializeField] JalletixEffectZoneActorSourceTrigger[] ActorSourceTriggersValue =
        Array.Empty<JalletixEffectZoneActorSourceTrigger>();
    [SerializeField, HideInInspector] int[] BundleActorSourceTransitions = Array.Empty<int>();
    [SerializeField, HideInInspector] int[] BundleActorSourceOperations = Array.Empty<int>();
    [SerializeField, HideInInspector] UnityEngine.Object[] BundleActorSourceTargets =
        Array.Empty<UnityEngine.Object>();
    [SerializeField] JalletixEffectZoneInteractionTrigger[] InteractionTriggersValue =
        Array.Empty<JalletixEffectZoneInteractionTrigger>();
    [SerializeField] JalletixEffectZoneEnvironmentFog EnvironmentFogValue;
    [SerializeField] bool LoopedValue;
    [SerializeField] GameObject root;
    /// <summary>
    /// Feeds Transition, which wraps this delay in a new JalletixPresentationTransition on each
    /// read.
    /// </summary>
    [SerializeField, HideInInspector] float BundleCoverDelaySeconds;
    /// <summary>
    /// Parse caches stay null until the matching property first succeeds. A reader that throws
    /// never assigns its cache, so the next access parses again.
    /// </summary>
    IReadOnlyList<JalletixEffectZonePropTrigger> ParsedPropTriggers;
    IReadOnlyList<JalletixEffectZoneFogTrigger> ParsedFogTriggers;
    IReadOnlyList<JalletixEffectZoneNativeSourceTrigger> ParsedNativeSourceTriggers;
    IReadOnlyList<JalletixEffectZoneActorSourceTrigger> ParsedActorSourceTriggers;
    IReadOnlyList<JalletixEffectZoneInteractionTrigger> ParsedInteractionTriggers;

    public GameObject Root => root;
    /// <summary>
    /// Builds a new value each call from the hidden shape fields, so edits to those fields show on
    /// the next read.
    /// </summary>
    public JalletixZoneVolume Volume => new JalletixZoneVolume(BundleShape, BundleCenter, BundleSize, BundleRadius);
    /// <summary>
    /// Null is reported as an empty string, so callers need no null check.
    /// </summary>
    public string OccupancyHook => OccupancyHookValue ?? string.Empty;
    /// <summary>
    /// The first access runs ReadActorSourceTriggers and keeps the list. Later changes to the
    /// Bundle arrays are not seen by this instance.
    /// </summary>
    public IReadOnlyList<JalletixEffectZoneActorSourceTrigger> ActorSourceTriggers => ParsedActorSourceTriggers ?? (ParsedActorSourceTriggers = ReadActorSourceTriggers());
    public IReadOnlyList<JalletixEffectZoneInteractionTrigger> InteractionTriggers => ParsedInteractionTriggers ?? (ParsedInteractionTriggers = ReadInteractionTriggers());

    /// <summary>
    /// Rebuilds native source actions from three aligned arrays. Unlike the actor and interaction
    /// readers, a null array here counts as malformed rather than empty. A target that is null or
    /// not a JALLETIXNativeResolver throws.
    /// </summary>
    IReadOnlyList<JalletixEffectZoneNativeSourceTrigger> ReadBundleNativeSourceTriggers()
    {
        // Rejects null arrays, any length mismatch, or more than 256 entries. For example, 3
        // transitions, 3 operations and 2 targets throws before any entry is read.
        if (BundleNativeSourceTransitions == null || BundleNativeSourceOperations == null ||
            BundleNativeSourceTargets == null || BundleNativeSourceTransitions.Length != BundleNativeSourceTargets.Length ||
            BundleNativeSourceOperations.Length != BundleNativeSourceTargets.Length ||
            BundleNativeSourceTargets.Length > 256)
            throw new InvalidOperationException("Effect Zone compiled native source actions are malformed.");
        var values = new JalletixEffectZoneNativeSourceTrigger[BundleNativeSourceTargets.Length];
        for (int i = 0; i < values.Length; i++)
        {
            // The uint casts make negative values fail the same upper-bound test: -1 becomes
            // 4294967295, which exceeds Exit, so it throws.
            if ((uint)BundleNativeSourceTransitions[i] > (uint)JalletixEffectZoneTransition.Exit ||
                (uint)BundleNativeSourceOperations[i] > (uint)JalletixNativeSourceOperation.Deactivate)
                throw new InvalidOperationException("Effect Zone compiled native source action has an invalid transition or operation.");
            values[i] = new JalletixEffectZoneNativeSourceTrigger(
                (JalletixEffectZoneTransition)(byte)BundleNativeSourceTransitions[i],
                (JalletixNativeSourceOperation)(byte)BundleNativeSourceOperations[i],
                BundleNativeSourceTargets[i] as JALLETIXNativeResolver ??
                    throw new InvalidOperationException("Effect Zone compiled native source target is missing."));
        }
        // Returned as a read-only wrapper over the array, so callers cannot replace entries.
        return System.Array.AsReadOnly(values);
    }

    /// <summary>
    /// Same checks and shape as ReadBundleNativeSourceTriggers, except that the operation is
    /// bounded by JalletixFogZoneOperation.Deactivate and the target must be a
    /// JalletixFogZoneAuthoring.
    /// </summary>
    IReadOnlyList<JalletixEffectZoneFogTrigger> ReadBundleFogTriggers()
    {
        if (BundleFogTransitions == null || BundleFogOperations == null || BundleFogTargets == null ||
            BundleFogTransitions.Length != BundleFogTargets.Length ||
            BundleFogOperations.Length != BundleFogTargets.Length ||
            BundleFogTargets.Length > 256)
            throw new InvalidOperationException("Effect Zone compiled fog actions are malformed.");
        var values = new JalletixEffectZoneFogTrigger[BundleFogTargets.Length];
        for (int i = 0; i < values.Length; i++)
        {
            if ((uint)BundleFogTransitions[i] > (uint)JalletixEffectZoneTransition.Exit ||
                (uint)BundleFogOperations[i] > (uint)JalletixFogZoneOperation.Deactivate)
                throw new InvalidOperationException("Effect Zone compiled fog action has an invalid transition or operation.");
            values[i] = new JalletixEffectZoneFogTrigger(
                (JalletixEffectZoneTransition)(byte)BundleFogTransitions[i],
                (JalletixFogZoneOperation)(byte)BundleFogOperations[i],
                BundleFogTargets[i] as JalletixFogZoneAuthoring ??
                    throw new InvalidOperationException("Effect Zone compiled fog target is missing."));
        }
        return System.Array.AsReadOnly(values);
    }

    IReadOnlyList<JalletixEffectZoneActorSourceTrigger> ReadActorSourceTriggers()
    {
        // Null Bundle arrays count as empty here, so a zone with no actor source actions needs
        // none of the three arrays.
        var transitions = BundleActorSourceTransitions ?? Array.Empty<int>();
        var operations = BundleActorSourceOperations ?? Array.Empty<int>();
        var targets = BundleActorSourceTargets ?? Array.Empty<UnityEngine.Object>();
        // All three lengths must match and stay within 256. For example, lengths 2, 2, 2 pass,
        // while 2, 2, 1 throws.
        if (transitions.Length != operations.Length || transitions.Length != targets.Length ||
            transitions.Length > 256)
            throw new InvalidOperationException("Effect Zone compiled actor source actions are malformed.");
        // With zero entries it returns the shared empty array and allocates nothing.
        if (transitions.Length == 0) return Array.Empty<JalletixEffectZoneActorSourceTrigger>();
        var values = new JalletixEffectZoneActorSourceTrigger[transitions.Length];
        for (int i = 0; i < values.Length; i++)
        {
            if ((uint)transitions[i] > (uint)JalletixEffectZoneTransition.Exit ||
                (uint)operations[i] > (uint)JalletixNativeSourceOperation.Deactivate)
                throw new InvalidOperationException("Effect Zone compiled actor source operation is unsupported.");
            var transition = (JalletixEffectZoneTransition)(byte)transitions[i];
            var operation = (JalletixNativeSourceOperation)(byte)operations[i];
            // The target's runtime type chooses the subclass. A null target or an object of any
            // other type throws.
            values[i] = targets[i] switch
            {
                JalletixHazardAuthoring hazard => new JalletixEffectZoneHazardSourceTrigger(transition, operation, hazard),
                JalletixEntityAuthoring entity => new JalletixEffectZoneEntitySourceTrigger(transition, operation, entity),
                _ => throw new InvalidOperationException("Effect Zone compiled actor source target is missing or unsupported."),
            };
        }
        return Array.AsReadOnly(values);
    }

    /// <summary>
    /// Builds prop interaction triggers from four aligned arrays and, like ReadActorSourceTriggers,
    /// treats null arrays as empty.
    /// </summary>
    IReadOnlyList<JalletixEffectZoneInteractionTrigger> ReadInteractionTriggers()
    {
        var transitions = BundleInteractionTransitions ?? Array.Empty<int>();
        var operations = BundleInteractionOperations ?? Array.Empty<int>();
        var targets = BundleInteractionTargets ?? Array.Empty<UnityEngine.Object>();
        var enabled = BundleInteractionEnabled ?? Array.Empty<bool>();
        if (transitions.Length != operations.Length || transitions.Length != targets.Length ||
            transitions.Length != enabled.Length || transitions.Length > 256)
            throw new InvalidOperationException("Effect Zone compiled prop interaction actions are malformed.");
        if (transitions.Length == 0) return Array.Empty<JalletixEffectZoneInteractionTrigger>();
        var values = new JalletixEffectZoneInteractionTrigger[transitions.Length];
        for (int i = 0; i < values.Length; i++)
        {
            // The operation has no range check of its own here; an unknown value falls through to
            // the switch's default arm and throws there. A true enabled flag on any operation
            // other than SetBreakableEnabled is rejected, so Break with enabled true fails here.
            if ((uint)transitions[i] > (uint)JalletixEffectZoneTransition.Exit ||
                (enabled[i] && operations[i] != (int)JalletixPropOperation.SetBreakableEnabled))
                throw new InvalidOperationException("Effect Zone compiled prop interaction transition or policy is unsupported.");
            var transition = (JalletixEffectZoneTransition)(byte)transitions[i];
            // Operation and target type must agree. For example, (StartMotion, swinging prop)
            // yields a StartMotion trigger, while (StartMotion, breakable prop) matches no arm and
            // throws. The enabled flag is passed on only for SetBreakableEnabled, where false is
            // also a valid value.
            values[i] = ((JalletixPropOperation)operations[i], targets[i]) switch
            {
                (JalletixPropOperation.Break, JalletixBreakablePropAuthoring breakable) => new JalletixEffectZoneBreakProp(transition, breakable),
                (JalletixPropOperation.SetBreakableEnabled, JalletixBreakablePropAuthoring breakable) =>
                    new JalletixEffectZoneSetBreakableEnabled(transition, breakable, enabled[i]),
                (JalletixPropOperation.StartMotion, JalletixSwingingPropAuthoring swinging) =>
                    new JalletixEffectZoneStartMotion(transition, swinging),
                (JalletixPropOperation.PauseMotion, JalletixSwingingPropAuthoring swinging) =>
                    new JalletixEffectZonePauseMotion(transition, swinging),
                (JalletixPropOperation.ResumeMotion, JalletixSwingingPropAuthoring swinging) =>
                    new JalletixEffectZoneResumeMotion(transition, swinging),
                _ => throw new InvalidOperationException("Effect Zone compiled prop interaction operation or target is unsupported."),
            };
        }
        return Array.AsReadOnly(values);
    }

    /// <summary>
    /// Rebuilds generation actions from two aligned arrays. Null arrays, a length mismatch or more
    /// than 256 entries throw, as does a target that is not a
    /// JalletixHookedPropGenerationAuthoring.
    /// </summary>
    IReadOnlyList<JalletixEffectZonePropTrigger> ReadBundleTriggers()
    {
        if (BundlePropTransitions == null || BundlePropTargets == null ||
            BundlePropTransitions.Length != BundlePropTargets.Length ||
            BundlePropTransitions.Length > 256)
            throw new InvalidOperationException("Effect Zone compiled generation actions are malformed.");
        var values = new JalletixEffectZonePropTrigger[BundlePropTransitions.Length];
        for (int i = 0; i < values.Length; i++)
        {
            // Accepts any value from 0 to 255; negative values become large uint values and throw.
            if ((uint)BundlePropTransitions[i] > byte.MaxValue)
                throw new InvalidOperationException("Effect Zone compiled transition exceeds its enum representation.");
            values[i] = new JalletixEffectZonePropTrigger(
                (JalletixEffectZoneTransition)(byte)BundlePropTransitions[i],
                BundlePropTargets[i] as JalletixHookedPropGenerationAuthoring ??
                    throw new InvalidOperationException("Effect Zone compiled generation target is missing."));
        }
        return System.Array.AsReadOnly(values);
    }
    /// <summary>
    /// Reads all five lists, so the first call parses every bundle and throws if any one is
    /// malformed. The first term is widened to long, which makes the whole sum long arithmetic;
    /// with each list capped at 256 entries, the total is at most 1280.
    /// </summary>
    public long ActionCount =>
        (long)PropTriggers.Count + FogTriggers.Count + NativeSourceTriggers.Count +
        ActorSourceTriggers.Count + InteractionTriggers.Count;
    /// <summary>
    /// Uses the same lazy caching as ActorSourceTriggers, calling ReadBundleTriggers once and then
    /// reusing its list.
    /// </summary>
    public IReadOnlyList<JalletixEffectZonePropTrigger> PropTriggers => ParsedPropTriggers ?? (ParsedPropTriggers = ReadBundleTriggers());
    public IReadOnlyList<JalletixEffectZoneFogTrigger> FogTriggers => ParsedFogTriggers ?? (ParsedFogTriggers = ReadBundleFogTriggers());
    public IReadOnlyList<JalletixEffectZoneNativeSourceTrigger> NativeSourceTriggers =>
        ParsedNativeSourceTriggers ?? (ParsedNativeSourceTriggers = ReadBundleNativeSourceTriggers());
    public JalletixEffectZoneEnvironmentFog EnvironmentFog => EnvironmentFogValue;
    /// <summary>
    /// Builds a new value on each read from the hidden cover delay.
    /// </summary>
    public JalletixPresentationTransition Transition => new JalletixPresentationTransition(BundleCoverDelaySeconds);
    /// <summary>
    /// A null array is turned into an empty list, though individual entries may still be null
    /// references.
    /// </summary>
    public IReadOnlyList<JalletixEffectAuthoring> Effects => effects ?? Array.Empty<JalletixEffectAuthoring>();
    public bool Looped => LoopedValue;
}
