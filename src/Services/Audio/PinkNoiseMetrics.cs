namespace MineLix.Services.Audio
{
    /// <summary>Measured metrics for generator validation logs.</summary>
    public readonly record struct PinkNoiseMetrics(
        double ActualRmsDbfs,
        double PeakDbfs,
        double CrestDb,
        bool UsedLegacyPeakNormalize,
        double TargetRmsDbfs,
        double PeakCeilingDbfs,
        PinkNoiseMode Mode = PinkNoiseMode.RandomKellet,
        int CycleSamples = 0);
}
