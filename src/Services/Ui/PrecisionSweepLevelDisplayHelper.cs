namespace MineLix.Services.Ui;

/// <summary>
/// Operator-facing copy for precision measurement sweep level. TestSignalGenerator uses NormalizePeak (0.85 fixed),
/// not MeasureLevelDbfs from settings/session — stored level is legacy metadata only.
/// </summary>
public static class PrecisionSweepLevelDisplayHelper
{
    /// <summary>Fixed main-sweep peak as a linear waveform amplitude (see <c>MainSweepProtocol.NormalizePeak</c>).</summary>
    public const float FixedPeakLinear = 0.85f;

    /// <summary>Short line for toolbar / test tooltips when a sweep is selected.</summary>
    public const string MainSweepLevelLine =
        "Main Sweep: Fixed calibrated level (peak 0.85 — level setting not applied to precision sweep)";

    /// <summary>Tooltip explaining measure-level vs fixed peak and Cable Test.</summary>
    public const string MainSweepLevelTooltip =
        "Precision sweep playback uses a fixed internal peak (NormalizePeak 0.85) for repeatable TF measurements. " +
        "MeasureLevelDbfs in session/settings is legacy display metadata and does not change sweep output. " +
        "Cable Test applies its own fixed level separately.";

    /// <summary>Pipeline layer 2 note for Test &amp; Sweep.</summary>
    public const string LegacyMeasureLevelDbfsNote =
        "MeasureLevelDbfs is stored for session compatibility only — not applied to main precision sweep.";

    /// <summary>
    /// FormatOperatorLine does not use this text.
    /// </summary>
    public const string LegacyMonitorLevelNote =
        "MonitorLevel is legacy UI metadata — not connected to the audio engine.";

    /// <summary>Approximate dBFS of <see cref="FixedPeakLinear"/> for internal diagnostics only.</summary>
    public static double FixedPeakApproxDbFs => 20.0 * Math.Log10(Math.Max(FixedPeakLinear, 1e-12f));

    public static string FormatOperatorLine(bool sweepSelected)
    {
        // An unselected sweep yields an empty string, never null.
        if (!sweepSelected)
        {
            return string.Empty;
        }

        return MainSweepLevelLine;
    }
}
