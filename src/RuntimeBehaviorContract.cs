/*
 * Holds climb-surface rules and their target surfaces, and sets each surface's stamina and speed
 * multipliers from which rules are active. ClimbSurfaceRuntime fixes its rule list at
 * construction, while Refresh may swap in a new target list after checking that the rules are
 * unchanged and every target is well formed. Activate and Deactivate switch the whole runtime, and
 * Emit and Stop toggle hook-driven rules, marking only the targets indexed under changed rules so
 * just those are rewritten. A surface takes its object rule when active, otherwise its material
 * rule, otherwise multipliers of 1.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALLETIX.Library;

internal readonly struct ResolvedTargetBinding(
    ClimbModifierSurface Surface,
    Collider[] Colliders,
    Transform GeneratedRoot)
{
    internal ClimbModifierSurface Surface { get; } = Surface;
    internal Collider[] Colliders { get; } = Colliders;
    internal Transform GeneratedRoot { get; } = GeneratedRoot;
}

internal readonly struct ResolvedClimbSurfaceCatalog(
    ResolvedClimbSurfaceDefinition[] Definitions,
    ResolvedClimbSurfaceTarget[] Targets)
{
    internal ResolvedClimbSurfaceDefinition[] Definitions { get; } = Definitions;
    internal ResolvedClimbSurfaceTarget[] Targets { get; } = Targets;
}

internal readonly struct ResolvedClimbSurfaceDefinition(
    JalletixClimbSurfaceMode Mode,
    string Hook,
    float StaminaUsageMultiplier,
    float SpeedMultiplier)
{
    internal JalletixClimbSurfaceMode Mode { get; } = Mode;
    internal string Hook { get; } = Hook;
    internal float StaminaUsageMultiplier { get; } = StaminaUsageMultiplier;
    internal float SpeedMultiplier { get; } = SpeedMultiplier;
}

/// <summary>
/// ObjectDefinition and MaterialDefinition index the runtime's rule list, with -1 meaning no rule;
/// Refresh requires each to lie between -1 and the rule count minus one, with at least one of them
/// set.
/// </summary>
internal readonly struct ResolvedClimbSurfaceTarget(
    ClimbModifierSurface Surface,
    int ObjectDefinition,
    int MaterialDefinition)
{
    internal ClimbModifierSurface Surface { get; } = Surface;
    internal int ObjectDefinition { get; } = ObjectDefinition;
    internal int MaterialDefinition { get; } = MaterialDefinition;
}

internal sealed class ClimbSurfaceRuntime
{
    private readonly DefinitionState[] _definitions;
    private ResolvedClimbSurfaceTarget[] _targets;
    /// <summary>
    /// For each rule index, the positions in _targets of every target that names that rule as its
    /// object or material rule.
    /// </summary>
    private int[][] _targetsByDefinition;
    /// <summary>
    /// One flag per target, parallel to _targets and recreated on every Refresh.
    /// </summary>
    private bool[] _dirtyTargets;
    private bool _active;

    internal ClimbSurfaceRuntime(ResolvedClimbSurfaceCatalog Catalog)
    {
        _definitions = new DefinitionState[Catalog.Definitions.Length];
        for (var index = 0; index < _definitions.Length; index++)
            _definitions[index] = new DefinitionState(Catalog.Definitions[index]);
        // Starting with no targets makes every surface in the first catalog count as new, so
        // Refresh requires each of them to start at 1 and 1.
        _targets = Array.Empty<ResolvedClimbSurfaceTarget>();
        _targetsByDefinition = Array.Empty<int[]>();
        _dirtyTargets = Array.Empty<bool>();
        Refresh(Catalog);
    }

    internal void Activate()
    {
        // Resetting first drops hook-enabled and overridden state left from earlier, so only
        // Always-mode rules are active when surfaces are applied.
        ResetDefinitions();
        _active = true;
        ApplyAll();
    }

    internal void Deactivate()
    {
        _active = false;
        ResetDefinitions();
        // Surfaces are written back to 1 so none keeps a rule's multipliers while the runtime is
        // off.
        foreach (var target in _targets)
            ApplyNeutral(target.Surface);
    }

    internal void Refresh(ResolvedClimbSurfaceCatalog Catalog)
    {
        void ValidateDefinitionIndex(int Definition)
        {
            if (Definition < -1 || Definition >= _definitions.Length)
                throw new InvalidOperationException(
                    "A climb-surface runtime resolved an invalid rule index.");
        }

        // All checks run before any state changes, so a rejected catalog leaves the current
        // targets and their multipliers untouched.
        if (Catalog.Definitions.Length != _definitions.Length)
            throw new InvalidOperationException(
                "A climb-surface runtime changed its definition count.");
        for (var index = 0; index < _definitions.Length; index++)
            _definitions[index].Validate(Catalog.Definitions[index]);

        var oldSurfaces = new HashSet<ClimbModifierSurface>();
        foreach (var target in _targets)
            if (target.Surface) oldSurfaces.Add(target.Surface);
        var newSurfaces = new HashSet<ClimbModifierSurface>();
        foreach (var target in Catalog.Targets)
        {
            if (!target.Surface || !newSurfaces.Add(target.Surface))
                throw new InvalidOperationException(
                    "A climb-surface runtime resolved a missing or duplicate native target.");
            ValidateDefinitionIndex(target.ObjectDefinition);
            ValidateDefinitionIndex(target.MaterialDefinition);
            if (target.ObjectDefinition < 0 && target.MaterialDefinition < 0)
                throw new InvalidOperationException(
                    "A climb-surface runtime resolved a target without a rule.");
            // Surfaces already held may carry applied multipliers, but a surface seen for the
            // first time must read exactly 1 for both, the value the runtime restores on removal.
            if (!oldSurfaces.Contains(target.Surface) &&
                (!target.Surface.staminaUsageMultiplier.Equals(1f) ||
                 !target.Surface.speedMultiplier.Equals(1f)))
                throw new InvalidOperationException(
                    "A newly resolved climb surface was not neutral.");
        }

        var byDefinition = BuildTargetIndex(Catalog.Targets, _definitions.Length);
        // Surfaces dropped from the catalog are returned to 1 here because no later call will
        // reach them.
        foreach (var target in _targets)
            if (target.Surface && !newSurfaces.Contains(target.Surface))
                ApplyNeutral(target.Surface);
        _targets = Catalog.Targets;
        _targetsByDefinition = byDefinition;
        // Pending flags indexed the old target array and are discarded; the pass below rewrites
        // every new target anyway.
        _dirtyTargets = new bool[_targets.Length];
        if (_active)
            ApplyAll();
        else
            foreach (var target in _targets)
                ApplyNeutral(target.Surface);
    }

    internal int Emit(string Hook)
    {
        var matched = 0;
        for (var index = 0; index < _definitions.Length; index++)
        {
            var definition = _definitions[index];
            // Accepts matches only EmitHook-mode rules with an ordinally equal hook, so
            // Always-mode rules never respond to Emit or Stop.
            if (!definition.Accepts(Hook)) continue;
            // The count includes matching rules that were already enabled with authored values,
            // even though they mark nothing.
            matched++;
            if (definition.EnableAuthored())
                MarkDefinition(index);
        }
        ApplyDirty();
        return matched;
    }

    internal int Emit(
        string Hook,
        float StaminaUsageMultiplier,
        float SpeedMultiplier)
    {
        var matched = 0;
        for (var index = 0; index < _definitions.Length; index++)
        {
            var definition = _definitions[index];
            if (!definition.Accepts(Hook)) continue;
            matched++;
            // An override counts as a change when the rule was off, was on authored values, or
            // held different override values; repeating the same override marks nothing.
            if (definition.EnableOverride(StaminaUsageMultiplier, SpeedMultiplier))
                MarkDefinition(index);
        }
        ApplyDirty();
        return matched;
    }

    internal int Stop(string Hook)
    {
        var matched = 0;
        for (var index = 0; index < _definitions.Length; index++)
        {
            var definition = _definitions[index];
            // Unlike Emit, Stop counts only rules that were active, so a second Stop with the same
            // hook returns 0.
            if (!definition.Accepts(Hook) || !definition.Disable()) continue;
            matched++;
            MarkDefinition(index);
        }
        ApplyDirty();
        return matched;
    }

    private void MarkDefinition(int Definition)
    {
        // A target is listed under both its object and material rule, so a change to either one
        // re-evaluates it.
        foreach (var target in _targetsByDefinition[Definition])
            _dirtyTargets[target] = true;
    }

    private void ApplyDirty()
    {
        for (var index = 0; index < _dirtyTargets.Length; index++)
            if (_dirtyTargets[index])
            {
                // The flag is cleared before Apply, so no target stays marked once the loop ends.
                _dirtyTargets[index] = false;
                Apply(_targets[index]);
            }
    }

    private void ApplyAll()
    {
        foreach (var target in _targets)
            Apply(target);
    }

    private void Apply(ResolvedClimbSurfaceTarget Target)
    {
        if (!_active || !Target.Surface)
        {
            if (Target.Surface)
                ApplyNeutral(Target.Surface);
            return;
        }
        // The object rule wins while active; for example, a target with object rule 2 inactive and
        // material rule 0 active takes rule 0's effective multipliers, and with both inactive it
        // gets 1 and 1.
        var definition = Target.ObjectDefinition;
        if (definition < 0 || !_definitions[definition].Active)
            definition = Target.MaterialDefinition;
        if (definition < 0 || !_definitions[definition].Active)
        {
            ApplyNeutral(Target.Surface);
            return;
        }
        var rule = _definitions[definition];
        Target.Surface.staminaUsageMultiplier = rule.EffectiveStaminaUsageMultiplier;
        Target.Surface.speedMultiplier = rule.EffectiveSpeedMultiplier;
    }

    private void ResetDefinitions()
    {
        foreach (var rule in _definitions)
            rule.Reset();
    }

    private static int[][] BuildTargetIndex(
        ResolvedClimbSurfaceTarget[] Targets,
        int DefinitionCount)
    {
        // Two passes: the first counts entries per rule to size each array exactly, then counts is
        // cleared and reused as a write cursor. For targets (0,1) and (1,-1) with two rules,
        // counts become 1 and 2, giving rule 0 [0] and rule 1 [0,1], with indices ascending.
        var counts = new int[DefinitionCount];
        foreach (var target in Targets)
        {
            if (target.ObjectDefinition >= 0)
                counts[target.ObjectDefinition]++;
            if (target.MaterialDefinition >= 0)
                counts[target.MaterialDefinition]++;
        }
        var result = new int[DefinitionCount][];
        for (var index = 0; index < result.Length; index++)
            result[index] = new int[counts[index]];
        Array.Clear(counts, 0, counts.Length);
        for (var index = 0; index < Targets.Length; index++)
        {
            var target = Targets[index];
            if (target.ObjectDefinition >= 0)
                result[target.ObjectDefinition][counts[target.ObjectDefinition]++] = index;
            if (target.MaterialDefinition >= 0)
                result[target.MaterialDefinition][counts[target.MaterialDefinition]++] = index;
        }
        return result;
    }

    private static void ApplyNeutral(ClimbModifierSurface Surface)
    {
        Surface.staminaUsageMultiplier = 1f;
        Surface.speedMultiplier = 1f;
    }

    private sealed class DefinitionState
    {
        private readonly JalletixClimbSurfaceMode _mode;
        private readonly string _hook;
        private readonly float _authoredStaminaUsageMultiplier;
        private readonly float _authoredSpeedMultiplier;
        /// <summary>
        /// The override pair replaces the authored pair only while _override is set; the authored
        /// pair never changes.
        /// </summary>
        private bool _override;
        private float _overrideStaminaUsageMultiplier;
        private float _overrideSpeedMultiplier;

        internal DefinitionState(ResolvedClimbSurfaceDefinition Definition)
        {
            _mode = Definition.Mode;
            _hook = Definition.Hook;
            _authoredStaminaUsageMultiplier = Definition.StaminaUsageMultiplier;
            _authoredSpeedMultiplier = Definition.SpeedMultiplier;
            Reset();
        }

        internal bool Active { get; private set; }
        internal float EffectiveStaminaUsageMultiplier =>
            _override
                ? _overrideStaminaUsageMultiplier
                : _authoredStaminaUsageMultiplier;
        internal float EffectiveSpeedMultiplier =>
            _override ? _overrideSpeedMultiplier : _authoredSpeedMultiplier;

        internal bool Accepts(string Value) =>
            _mode == JalletixClimbSurfaceMode.EmitHook &&
            string.Equals(_hook, Value, StringComparison.Ordinal);

        internal bool EnableAuthored()
        {
            // A change is reported when the rule was off or was using override values; enabling an
            // active rule already on authored values reports none.
            var changed = !Active || _override;
            Active = true;
            _override = false;
            return changed;
        }

        internal bool EnableOverride(float StaminaUsageMultiplier, float SpeedMultiplier)
        {
            var changed = !Active || !_override ||
                          !_overrideStaminaUsageMultiplier.Equals(StaminaUsageMultiplier) ||
                          !_overrideSpeedMultiplier.Equals(SpeedMultiplier);
            Active = true;
            _override = true;
            _overrideStaminaUsageMultiplier = StaminaUsageMultiplier;
            _overrideSpeedMultiplier = SpeedMultiplier;
            return changed;
        }

        internal bool Disable()
        {
            // Returns whether the rule was on, which Stop uses both to count it and to decide
            // whether to mark its targets.
            if (!Active) return false;
            Active = false;
            _override = false;
            return true;
        }

        internal void Reset()
        {
            // Only Always-mode rules start active; EmitHook rules stay off until an Emit.
            Active = _mode == JalletixClimbSurfaceMode.Always;
            _override = false;
            _overrideStaminaUsageMultiplier = 0f;
            _overrideSpeedMultiplier = 0f;
        }

        internal void Validate(ResolvedClimbSurfaceDefinition Definition)
        {
            // Floats are compared with Equals, so any different authored value fails, and rule
            // values can change only by building a new runtime.
            if (Definition.Mode != _mode ||
                !string.Equals(Definition.Hook, _hook, StringComparison.Ordinal) ||
                !Definition.StaminaUsageMultiplier.Equals(_authoredStaminaUsageMultiplier) ||
                !Definition.SpeedMultiplier.Equals(_authoredSpeedMultiplier))
                throw new InvalidOperationException(
                    "A climb-surface runtime changed its sealed definition.");
        }
    }
}
