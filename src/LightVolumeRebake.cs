using System;
using System.Collections;
using UnityEngine;

namespace JALLETIX.Library;

/// <summary>
/// Bakes the game's light volume again for one map slot's occurrence once its lighting geometry has
/// changed. The bake runs through a LightVolumeBakeOperation (Begin, the device and grid checks,
/// StartBake, then Stage); anything that stops it early rolls the operation back. Where the device
/// or pipeline cannot bake, or the grid does not fit, the reason is logged once and the occurrence
/// gets a fallback page of the baked map instead.
/// </summary>
internal sealed class LightVolumeRebake
{
    private readonly LightVolumeRun Volumes;
    private readonly MapRun Run;
    private readonly MapSlot Slot;
    private readonly bool GeometryDirty;
    private readonly MapRun.FeatureWriter Writer;

    /// <summary>
    /// GeometryDirty marks the slot's occurrence as needing a bake; without it, only an occurrence
    /// that is already marked is baked.
    /// </summary>
    internal LightVolumeRebake(LightVolumeRun Volumes, MapRun Run, MapSlot Slot, bool GeometryDirty,
        MapRun.FeatureWriter Writer)
    {
        this.Volumes = Volumes ?? throw new ArgumentNullException(nameof(Volumes));
        this.Run = Run ?? throw new ArgumentNullException(nameof(Run));
        this.Slot = Slot ?? throw new ArgumentNullException(nameof(Slot));
        this.GeometryDirty = GeometryDirty;
        this.Writer = Writer ?? throw new ArgumentNullException(nameof(Writer));
    }

    internal IEnumerator Execute()
    {
        Action RequireCurrent = Writer.RequireCurrent;
        RequireCurrent();
        if (GeometryDirty) Volumes.ScheduleRebake(Run, Slot, true, true);
        if (!Volumes.NeedsRebake(Slot)) yield break;

        LightVolumeBakeOperation Operation = Volumes.BeginBake(Run, Slot, RequireCurrent);
        string Unsupported = null;
        bool Staged = false;
        try
        {
            Operation.Begin();
            Unsupported = Operation.UnsupportedDeviceOrPipelineReason() ?? Operation.UnsupportedGridReason();
            if (Unsupported == null)
            {
                Awaitable Bake = Operation.StartBake();
                while (!Bake.IsCompleted)
                {
                    yield return null;
                    RequireCurrent();
                }
                Bake.GetAwaiter().GetResult();
                Operation.Stage();
                Staged = true;
            }
        }
        finally
        {
            // A bake that did not stage, whether it was unsupported, failed or was stopped, gives
            // the live volume back its previous map.
            if (!Staged) Operation.Rollback();
        }
        if (Unsupported == null) yield break;

        if (Volumes.RecordUnsupportedReason(Unsupported))
            Plugin.JALLETIXLog.LogWarning("JALLETIX light volumes use the baked map as a fallback, because " +
                Unsupported + ".");
        IEnumerator Fallback = Volumes.PrepareFallbackPage(Run, Slot, RequireCurrent);
        try
        {
            while (Fallback.MoveNext()) yield return Fallback.Current;
        }
        finally
        {
            (Fallback as IDisposable)?.Dispose();
        }
        Volumes.PublishCompletedCurrent(Run, Slot);
    }
}
