/*
 * Controls whether a set of renderers, and optionally one float shader property, are shown, driven
 * by a JalletixPresentationCoverage transition. The constructor records each renderer's enabled
 * flag and the material's property block and value, then disables all renderers. Apply sets a new
 * target and Tick advances it over presentation time; both call ApplyCoverage, which enables
 * renderers and blends the property. Stop ends the transition in the off state. Restore puts the
 * recorded renderer flags and property block back, collecting every failure before throwing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace JALLETIX.Library;

internal sealed class VisualState
{
    private readonly Renderer[] Renderers;
    /// <summary>
    /// Enabled flags captured at construction; a renderer becomes visible later only if it was
    /// enabled originally.
    /// </summary>
    private readonly bool[] RendererStates;
    private readonly Renderer PropertyRenderer;
    private readonly int MaterialIndex;
    private readonly int Property;
    private readonly float TriggerValue;
    private readonly MaterialPropertyBlock OriginalBlock;
    private readonly MaterialPropertyBlock AppliedBlock;
    private readonly bool PropertyDriven;
    private readonly float CoverDelaySeconds;
    private readonly float OriginalValue;

    private JalletixPresentationCoverage Transition;
    private bool PropertyApplied;
    private bool IsActive;

    internal VisualState(ResolvedVisual Resolved)
    {
        JalletixVisualAuthoring Authoring = Resolved.Authoring;
        Renderers = Resolved.Renderers;
        RendererStates = new bool[Renderers.Length];
        for (int Index = 0; Index < Renderers.Length; Index++)
        {
            RendererStates[Index] = Renderers[Index].enabled;
        }

        PropertyRenderer = Resolved.PropertyRenderer;
        MaterialIndex = Resolved.MaterialIndex;
        string PropertyName = Authoring.PropertyName;
        EffectIndex = Resolved.EffectIndex;
        Requested = Authoring.EnabledByDefault;
        // The property path is used only with a non-empty property name and a live renderer;
        // otherwise only renderer visibility changes.
        PropertyDriven = PropertyName.Length > 0 && PropertyRenderer;
        CoverDelaySeconds = Authoring.Transition.CoverDelaySeconds;
        if (PropertyDriven)
        {
            Property = Shader.PropertyToID(PropertyName);
            TriggerValue = Authoring.TriggerValue;
            OriginalBlock = new MaterialPropertyBlock();
            PropertyRenderer.GetPropertyBlock(OriginalBlock, MaterialIndex);
            AppliedBlock = new MaterialPropertyBlock();
            // OriginalBlock is kept per material for restoring. When no per-material overrides
            // exist, AppliedBlock starts from the renderer-wide block instead, so existing
            // renderer-level overrides carry into the blended block.
            if (OriginalBlock.isEmpty)
            {
                PropertyRenderer.GetPropertyBlock(AppliedBlock);
            }
            else
            {
                PropertyRenderer.GetPropertyBlock(AppliedBlock, MaterialIndex);
            }
            // The starting value comes from the block when it sets the property, otherwise from
            // the shared material at MaterialIndex.
            OriginalValue = AppliedBlock.HasFloat(Property)
                ? AppliedBlock.GetFloat(Property)
                : PropertyRenderer.sharedMaterials[MaterialIndex].GetFloat(Property);
        }

        foreach (Renderer Target in Renderers)
        {
            if (Target)
            {
                Target.enabled = false;
            }
        }
    }

    internal int EffectIndex { get; }
    internal bool Requested { get; }

    internal void Apply(bool Value, double PresentationClock)
    {
        // SetTarget returning false skips the update.
        if (!Transition.SetTarget(Value, PresentationClock, CoverDelaySeconds))
        {
            return;
        }

        ApplyCoverage();
    }

    internal void Tick(double PresentationClock)
    {
        if (Transition.Tick(PresentationClock))
        {
            ApplyCoverage();
        }
    }

    internal void Stop()
    {
        Transition.Complete(false);
        ApplyCoverage();
    }

    private void ApplyCoverage()
    {
        // Renderers stay visible while the target is on or the transition is still active, so a
        // fade-out keeps them enabled until it completes.
        bool Visible = Transition.Target || Transition.Active;
        if (IsActive != Visible)
        {
            IsActive = Visible;
            for (int Index = 0; Index < Renderers.Length; Index++)
            {
                if (Renderers[Index])
                {
                    Renderers[Index].enabled = Visible && RendererStates[Index];
                }
            }
        }

        if (!PropertyDriven)
        {
            return;
        }
        if (Visible)
        {
            // Coverage 0 gives the original value and 1 gives the trigger value, e.g. original 0,
            // trigger 2, coverage 0.25 gives 0.5. Being unclamped, coverage outside 0–1
            // extrapolates.
            AppliedBlock.SetFloat(
                Property,
                Mathf.LerpUnclamped(OriginalValue, TriggerValue, Transition.Coverage));
            PropertyRenderer.SetPropertyBlock(AppliedBlock, MaterialIndex);
            PropertyApplied = true;
        }
        else
        {
            RestoreProperty();
        }
    }

    internal void Restore()
    {
        // Each restore step is captured separately so one failure does not skip the rest. A single
        // exception is rethrown through ExceptionPropagation.Throw, and several are wrapped in an
        // AggregateException.
        IsActive = false;
        Transition.Complete(false);
        List<Exception>? Exceptions = null;
        CleanupOperations.Capture(ref Exceptions, RestoreProperty);
        for (int Index = 0; Index < Renderers.Length; Index++)
        {
            // Copies the index so each lambda captures its own value, since a for loop variable is
            // shared across iterations.
            int Item = Index;
            CleanupOperations.Capture(
                ref Exceptions,
                () =>
                {
                    if (Renderers[Item])
                    {
                        Renderers[Item].enabled = RendererStates[Item];
                    }
                });
        }

        if (Exceptions is { Count: 1 })
        {
            ExceptionPropagation.Throw(Exceptions[0]);
        }
        if (Exceptions is { Count: > 1 })
        {
            throw new AggregateException("Visual restoration failed.", Exceptions);
        }
    }

    private void RestoreProperty()
    {
        // Only a block that ApplyCoverage actually set is replaced, and the flag is cleared
        // afterwards so repeated calls do nothing.
        if (!PropertyApplied)
        {
            return;
        }
        if (PropertyRenderer)
        {
            PropertyRenderer.SetPropertyBlock(OriginalBlock, MaterialIndex);
        }
        PropertyApplied = false;
    }
}
