namespace JALLETIX.Library;

/// <summary>
/// The memory plan of one accepted light-volume bake: whether it bakes on the compute path, and
/// the byte counts of each phase that LightVolumeRun sized it with.
/// </summary>
internal sealed class LightVolumeBakePlan
{
    internal LightVolumeBakePlan(bool Compute, int BlasInitialBytes, long MapBytes, long PeakAdditionalBytes,
        long AccelerationPeakBytes, long BuildScratchBytes, long TraceScratchBytes, long TopLevelBytes)
    {
        this.Compute = Compute;
        this.BlasInitialBytes = BlasInitialBytes;
        this.MapBytes = MapBytes;
        this.PeakAdditionalBytes = PeakAdditionalBytes;
        this.AccelerationPeakBytes = AccelerationPeakBytes;
        this.BuildScratchBytes = BuildScratchBytes;
        this.TraceScratchBytes = TraceScratchBytes;
        this.TopLevelBytes = TopLevelBytes;
    }

    internal bool Compute { get; }
    internal int BlasInitialBytes { get; }
    internal long MapBytes { get; }
    internal long PeakAdditionalBytes { get; }
    internal long AccelerationPeakBytes { get; }
    internal long BuildScratchBytes { get; }
    internal long TraceScratchBytes { get; }
    internal long TopLevelBytes { get; }
}
