namespace MineLix.Services.Analysis;

/// <summary>Default band of phase / transfer-function exports taken from stored snapshots.</summary>
public static class PhaseExportFrequencyGrid
{
    /// <summary>Lowest exported frequency: the bottom of the audio band.</summary>
    public const double DefaultPhaseExportStartHz = 20.0;

    /// <summary>Highest exported frequency; exporters clamp it further to Nyquist.</summary>
    public const double DefaultPhaseExportLimitHz = 20000.0;
}
