using System;
using System.Collections.Generic;

namespace JALLETIX.Library;

/// <summary>
/// The map's environment projections (special days, weather and terrain paint) as one transaction
/// with the map's publication. Capture snapshots them when publication begins; Commit paints the
/// published layout and drops the snapshots; Rollback restores the snapshots; Release ends a
/// published map. Every step of Commit, Release and Rollback runs even when an earlier one fails.
/// </summary>
internal static class Effects
{
    internal static void Capture()
    {
        SpecialDayProjection.Capture();
        WeatherProjection.CaptureWeather();
        TerrainSplatProjection.Capture();
    }

    internal static void Commit()
    {
        List<Exception> Failures = null;
        CleanupOperations.Capture(ref Failures, TerrainSplatProjection.Bind);
        CleanupOperations.Capture(ref Failures, SpecialDayProjection.Commit);
        CleanupOperations.Capture(ref Failures, WeatherProjection.CommitWeather);
        CleanupOperations.Throw(Failures, "Map environment projection commit failed.");
    }

    /// <summary>
    /// RestoreOriginalState repaints the native terrain; weather goes back to its native projection
    /// once no layout is published.
    /// </summary>
    internal static void Release(bool RestoreOriginalState)
    {
        List<Exception> Failures = null;
        CleanupOperations.Capture(ref Failures, SpecialDayProjection.Release);
        CleanupOperations.Capture(ref Failures, () => TerrainSplatProjection.Release(RestoreOriginalState));
        CleanupOperations.Capture(ref Failures, WeatherProjection.BindWeather);
        CleanupOperations.Throw(Failures, "Map environment projection release failed.");
    }

    internal static void Rollback()
    {
        List<Exception> Failures = null;
        CleanupOperations.Capture(ref Failures, SpecialDayProjection.Rollback);
        CleanupOperations.Capture(ref Failures, WeatherProjection.RollbackWeather);
        CleanupOperations.Capture(ref Failures, () => TerrainSplatProjection.Release(true));
        CleanupOperations.Throw(Failures, "Map environment projection rollback failed.");
    }
}
