namespace MineLix.ViewModels;

public partial class MainViewModel
{
    private const int DefaultUiMaxBands = 8;
    private const double DefaultUiMaxBoostDb = 3.0;
    /// <summary>Boost cap for a triple pass of Low reliability confidence.</summary>
    private const double GalbevelLowConfidenceMaxBoostDb = 2.5;
    private const double DefaultUiMaxCutDb = -4.0;

    /// <summary>Band count from the UI text; blank, unparsable or below 1 gives 8. "7.6" rounds to 8.</summary>
    private static int ParseUiMaxBands(string? text)
    {
        var v = ParseUiDbOrDefault(text, DefaultUiMaxBands);
        return double.IsFinite(v) && v >= 1 ? (int)Math.Round(v) : DefaultUiMaxBands;
    }

    /// <summary>Boost limit in dB, always positive: "+3" and "-3" both give 3. Blank or unparsable gives 3.</summary>
    private static double ParseUiMaxBoost(string? text)
    {
        var v = ParseUiDbOrDefault(text, DefaultUiMaxBoostDb);
        return double.IsFinite(v) ? Math.Abs(v) : DefaultUiMaxBoostDb;
    }

    /// <summary>Cut limit in dB, always negative as the solvers expect: "−4" and "4" both give -4.</summary>
    private static double ParseUiMaxCut(string? text)
    {
        var v = ParseUiDbOrDefault(text, DefaultUiMaxCutDb);
        return double.IsFinite(v) ? -Math.Abs(v) : DefaultUiMaxCutDb;
    }

    /// <summary>
    /// Vocal mic Auto EQ works from the sweep result, so while that mode has Sweep selected the
    /// live RTA FFT must not overwrite the measured series on the chart.
    /// </summary>
    private bool IsVocalOnlyChartBlocksRtaFft() =>
        IsVocalMicAutoEqMode
        && string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase);
}
