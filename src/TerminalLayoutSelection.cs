/*
 * Holds the host's pending terminal layout choice as static state and turns it into an immutable
 * CapturedLayoutSelection. The choice is a layout id, a Library Base flag and an optional override
 * of the configured ordering switch; at their defaults the configured settings apply. Try methods
 * act only offline or as host and go through TrySet, which normalizes the combination and raises
 * Changed only on a real change. Capture resolves the choice against configured values, and
 * CompleteFlightCapture then clears the flag and override while keeping the id.
 */
namespace JALLETIX.Library;

using BepInEx.Configuration;
using Peak.Network.NetCode;
using System;

internal readonly struct CapturedLayoutSelection
{
    internal CapturedLayoutSelection(
        LayoutId id,
        string rawOrder,
        bool doOrder,
        bool isLibraryBase = false)
    {
        // Library Base must be the default id with ordering on and exactly the compiled default
        // order string, compared ordinally.
        if (isLibraryBase
            && (
                !id.IsDefault
                || !doOrder
                || !string.Equals(
                    rawOrder,
                    TerminalLayoutSelection.LibraryBaseOrder,
                    StringComparison.Ordinal)))
        {
            throw new ArgumentException(
                "Library Base requires the default layout ID, compiled default order, and ordering enabled.",
                nameof(isLibraryBase));
        }

        Id = id;
        RawOrder = rawOrder;
        DoOrder = doOrder;
        IsLibraryBase = isLibraryBase;
    }

    internal LayoutId Id { get; }
    internal string RawOrder { get; }
    internal bool DoOrder { get; }
    internal bool IsLibraryBase { get; }
}

internal static class TerminalLayoutSelection
{
    static LayoutId selectedId = LayoutId.Default;
    static bool libraryBaseSelected;
    /// <summary>
    /// Null means the configured ordering switch applies; true or false replaces it.
    /// </summary>
    static bool? orderEnabledOverride;
    internal static event Action? Changed;

    internal static LayoutId SelectedId
    {
        get { return selectedId; }
    }

    internal static bool CanSelect
    {
        get
        {
            return Session.IsOffline || Session.IsHost;
        }
    }

    internal static string LibraryBaseOrder
    {
        get
        {
            // Reads the config entry's compiled default, not its current value.
            return (string)FileManager.LayoutOrder.DefaultValue!;
        }
    }

    internal static bool UsesConfiguredSettings
    {
        get
        {
            return selectedId.IsDefault
                && !libraryBaseSelected
                && !orderEnabledOverride.HasValue;
        }
    }

    internal static bool IsLibraryBaseSelected
    {
        get { return libraryBaseSelected; }
    }

    internal static bool IsOrderEnabled(bool configuredValue)
    {
        return orderEnabledOverride ?? configuredValue;
    }

    internal static CapturedLayoutSelection Capture(
        string configuredOrder,
        bool configuredDoOrder)
    {
        if (!CanSelect)
        {
            throw new InvalidOperationException(
                "JALLETIX Library cannot capture a terminal layout selection without host authority.");
        }

        // Library Base ignores the configured order and switch; otherwise an override, if set,
        // decides ordering.
        return libraryBaseSelected
            ? Resolve(
                LayoutId.Default,
                configuredOrder,
                configuredDoOrder,
                isLibraryBase: true)
            : Resolve(
                selectedId,
                configuredOrder,
                IsOrderEnabled(configuredDoOrder));
    }

    internal static CapturedLayoutSelection Resolve(
        LayoutId id,
        string configuredOrder,
        bool configuredDoOrder,
        bool isLibraryBase = false)
    {
        if (!id.IsValid)
        {
            throw new ArgumentException(
                "A valid layout ID is required.",
                nameof(id));
        }
        if (isLibraryBase)
        {
            if (!id.IsDefault)
            {
                throw new ArgumentException(
                    "Library Base requires the default layout ID.",
                    nameof(id));
            }

            return new CapturedLayoutSelection(
                LayoutId.Default,
                LibraryBaseOrder,
                doOrder: true,
                isLibraryBase: true);
        }
        // The default id keeps the configured order string and switch as passed in.
        if (id.IsDefault)
        {
            return new CapturedLayoutSelection(
                id,
                configuredOrder,
                configuredDoOrder);
        }
        if (!LayoutRegistry.TryGet(
                id,
                out LayoutDefinition Definition))
        {
            throw new InvalidOperationException(
                $"Named layout '{id}' is unavailable.");
        }
        // Named layouts always order, using their segment tokens joined by " > ".
        return new CapturedLayoutSelection(
            id,
            RawOrder(Definition),
            doOrder: true);
    }

    internal static bool CanSelectLibraryBase(
        string configuredOrder,
        bool configuredDoOrder)
    {
        // Library Base is offered unless configuration is already the compiled default order with
        // ordering on, or whenever the registry reports a default modification.
        return
            !string.Equals(
                configuredOrder,
                LibraryBaseOrder,
                StringComparison.Ordinal)
            || !configuredDoOrder
            || LayoutRegistry.HasDefaultModification();
    }

    internal static bool TrySelect(LayoutId id)
    {
        // A named id forces the override to true; the default id drops both the override and
        // Library Base.
        return CanSelect && TrySet(id, false, id.IsDefault ? null : true);
    }

    internal static bool TrySelectLibraryBase(
        string configuredOrder,
        bool configuredDoOrder)
    {
        return CanSelect
            && CanSelectLibraryBase(
                configuredOrder,
                configuredDoOrder)
            && TrySet(
                LayoutId.Default,
                libraryBase: true,
                true);
    }

    internal static bool TrySetOrderEnabled(
        bool enabled,
        bool configuredValue)
    {
        // A named layout cannot have ordering turned off, so that request fails.
        if (!CanSelect || (!selectedId.IsDefault && !enabled))
        {
            return false;
        }
        if (libraryBaseSelected)
        {
            // Library Base already forces ordering, so enabling succeeds unchanged; disabling
            // clears Library Base and keeps an override only if it differs from the configured
            // value, e.g. configured true gives override false.
            return enabled || TrySet(
                LayoutId.Default,
                false,
                enabled == configuredValue ? null : enabled);
        }
        // A named layout already orders, so enabling succeeds untouched; on the default id, a
        // value equal to the configured one clears the override.
        return !selectedId.IsDefault
            || TrySet(
                LayoutId.Default,
                false,
                enabled == configuredValue ? null : enabled);
    }

    internal static void RefreshAuthority()
    {
        Changed?.Invoke();
    }

    internal static void CompleteFlightCapture()
    {
        if (!libraryBaseSelected && !orderEnabledOverride.HasValue)
        {
            return;
        }
        libraryBaseSelected = false;
        orderEnabledOverride = null;
        Changed?.Invoke();
    }

    internal static void Shutdown()
    {
        Reset();
        // Reset raises Changed to current listeners before they are dropped.
        Changed = null;
    }

    static bool TrySet(
        LayoutId id,
        bool libraryBase,
        bool? orderOverride)
    {
        if (!Valid(id))
        {
            return false;
        }
        // Named ids never carry Library Base and always order; Library Base always orders.
        if (!id.IsDefault)
        {
            libraryBase = false;
            orderOverride = true;
        }
        else if (libraryBase)
        {
            orderOverride = true;
        }
        // Repeating the current choice succeeds without raising Changed.
        if (selectedId == id
            && libraryBaseSelected == libraryBase
            && orderEnabledOverride == orderOverride)
        {
            return true;
        }

        selectedId = id;
        libraryBaseSelected = libraryBase;
        orderEnabledOverride = orderOverride;
        Changed?.Invoke();
        return true;
    }

    static bool Valid(LayoutId id)
    {
        return
            id.IsValid
            && (
                id.IsDefault
                || LayoutRegistry.TryGet(
                    id,
                    out _));
    }

    internal static void Reset()
    {
        selectedId = LayoutId.Default;
        libraryBaseSelected = false;
        orderEnabledOverride = null;
        Changed?.Invoke();
    }

    internal static string RawOrder(LayoutDefinition Definition)
    {
        return string.Join(
            " > ",
            Definition.SegmentTokens);
    }
}
